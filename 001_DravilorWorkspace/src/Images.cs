/*
 * Buffers an uploaded image and rejects it before a full decode if its header reports a side
 * outside 1 to 4096 pixels. It then scales and re-encodes it. Without crop, the longer side
 * shrinks to the limit with the aspect kept, and the result is JPEG at quality 80. With crop, a
 * centred square is scaled to limit by limit and saved as PNG. Null means the image was unreadable
 * or out of range.
 */
using SkiaSharp;

namespace Dravilor.Workspace
{
	/// <summary>Safely resizes image uploads into deliverable PNG or JPEG files.</summary>
	public static class Images
	{
		/// <summary>Decodes an image and constrains its largest side (or crops a square when requested).</summary>
		public static async Task<byte[]> Resize(Stream input, int limit, bool crop)
		{
			using var source = new MemoryStream();
				await input.CopyToAsync(source);
				var bytes = source.ToArray();
				using var dataStream = new SKMemoryStream(bytes);
				using var codec = SKCodec.Create(dataStream);
				if (codec is null || codec.Info.Width is < 1 or > 4096 || codec.Info.Height is < 1 or > 4096)
					return null;
				using var original = SKBitmap.Decode(bytes);
			if (original is null)
				return null;
				// Taking the minimum means images are never enlarged: 3000x2000 with limit 1024
				// becomes 1024x683, while 500x300 stays 500x300.
				var side = crop ? limit : Math.Min(limit, Math.Max(original.Width, original.Height));
				var width = crop ? side : Math.Max(1, (int)Math.Round(original.Width * side /
					(double)Math.Max(original.Width, original.Height)));
				var height = crop ? side : Math.Max(1, (int)Math.Round(original.Height * side /
					(double)Math.Max(original.Width, original.Height)));
				using var resized = new SKBitmap(width, height);
				using (var canvas = new SKCanvas(resized))
				{
					var area = crop
						? original.Width > original.Height
							? new SKRect((original.Width - original.Height) / 2f, 0, (original.Width + original.Height) / 2f, original.Height)
							: new SKRect(0, (original.Height - original.Width) / 2f, original.Width, (original.Height + original.Width) / 2f)
						: new SKRect(0, 0, original.Width, original.Height);
					canvas.DrawBitmap(original, area, new SKRect(0, 0, width, height));
				}
				using var image = SKImage.FromBitmap(resized);
				using var encoded = image.Encode(crop ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, crop ? 100 : 80);
				return encoded?.ToArray();
		}
	}
}
