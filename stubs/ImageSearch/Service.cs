// Stand-in for the online image search service: answers searches over the pictures in one folder.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace ImageSearch
{
	public static class Service
	{
		/// <summary>Arguments: the port, then the pictures' folder (by default the sample beside this file).</summary>
		public static void Main(string[] args) =>
			Start(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "pictures")).WaitForShutdown();

		public static WebApplication Start(int port, string folder)
		{
			WebApplicationBuilder builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			WebApplication app = builder.Build();
			app.Urls.Add("http://127.0.0.1:" + port);

			// The pictures whose file name holds the word, sorted by name, skipping pn and taking rn.
			app.MapGet("/i", (HttpRequest request, string word, int pn, int rn) =>
			{
				string host = "http://" + request.Host;
				var data = Directory.GetFiles(folder).Select(Path.GetFileName)
					.Where(name => name.Contains(word, StringComparison.OrdinalIgnoreCase)).Order(StringComparer.Ordinal)
					.Skip(pn).Take(rn).Select(name => new { thumbURL = host + "/thumb/" + name, objURL = host + "/obj/" + name });
				return Results.Json(new { data });
			});

			// The picture scaled down to 120 wide, as a JPEG.
			app.MapGet("/thumb/{name}", (string name) =>
			{
				using SKBitmap picture = SKBitmap.Decode(Path.Combine(folder, Path.GetFileName(name)));
				using SKBitmap thumb = picture.Resize(new SKImageInfo(120, Math.Max(1, picture.Height * 120 / picture.Width)), SKSamplingOptions.Default);
				return Results.File(SKImage.FromBitmap(thumb).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray(), "image/jpeg");
			});

			app.MapGet("/obj/{name}", (string name) => Results.File(Path.Combine(folder, Path.GetFileName(name)), "image/jpeg"));
			app.Start();
			return app;
		}
	}
}
