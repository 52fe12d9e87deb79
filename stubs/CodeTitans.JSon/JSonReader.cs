// Stand-in for the CodeTitans JSON library: only what the app calls, over System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CodeTitans.JSon
{
	public interface IJSonObject
	{
		/// <summary>A missing key throws.</summary>
		IJSonObject this[string name] { get; }
		IEnumerable<IJSonObject> ArrayItems { get; }
		string StringValue { get; }
	}

	public class JSonReader
	{
		public IJSonObject ReadAsJSonObject(string text) => new Node(JsonDocument.Parse(text).RootElement);

		private class Node : IJSonObject
		{
			private readonly JsonElement element;
			public Node(JsonElement element) { this.element = element; }
			public IJSonObject this[string name] => new Node(element.GetProperty(name));
			public IEnumerable<IJSonObject> ArrayItems => element.EnumerateArray().Select(e => (IJSonObject)new Node(e)).ToList();
			public string StringValue => element.ToString();
		}
	}
}
