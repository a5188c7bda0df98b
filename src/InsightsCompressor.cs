using System;
using System.IO;
using System.IO.Compression;
using LANNOLIX.Pools;

namespace LANNOLIX.NewRelic
{
	/// <summary>
	/// Compresses and decompresses json strings with GZip.
	/// </summary>
	public class InsightsCompressor : IDisposable
	{
		Pool<MemoryStream> _memoryStreamPool = new Pool<MemoryStream>(0);

		/// <summary>
		/// Compresses the raw <c>InsightsEvent</c>.
		/// </summary>
		/// <param name="evtBytes">The raw <c>InsightsEvent</c> bytes.</param>
		/// <returns>The compressed bytes of the <c>InsightsEvent</c> in a GZip format.</returns>
		public byte[] Zip(byte[] evtBytes, int paramBytesLength = -1)
		{
			// A negative length means the whole array; pooled event buffers can be longer than
			// their data.
			int paramLength = paramBytesLength;
			if (paramLength < 0)
			{
				paramLength = evtBytes.Length;
			}

			MemoryStream output = _memoryStreamPool.Obtain();
			// Reset because a pooled stream may still hold an earlier payload.
			output.SetLength(0);
			output.Position = 0; //This will make it so we don't have to resize it over and over otherwise.

			// leaveOpen is true so disposing the GZipStream flushes the footer without closing the
			// pooled stream; ToArray must come after this block.
			using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
			{
				gzip.Write(evtBytes, 0, paramLength);
			}
			var arr = output.ToArray();
			_memoryStreamPool.Recycle(output);
			return arr;
		}

		/// <summary>
		/// Uncompress the GZip bytes into a json string.
		/// </summary>
		/// <param name="compressed">GZip compressed bytes of an <c>InsightsEvent</c>.</param>
		/// <returns>The json string</returns>
		public string Unzip(byte[] compressed)
		{
			string json = "";
			using (MemoryStream input = new MemoryStream(compressed))
			{
				using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
				{
					using (var decompressed = new MemoryStream())
					{
						gzip.CopyTo(decompressed);
						json = System.Text.Encoding.UTF8.GetString(decompressed.ToArray());
					}
				}
			}
			return json;
		}

		public void Dispose()
		{
			if (_memoryStreamPool != null)
			{
				// Each pooled stream is taken out and disposed until the pool is empty; the
				// compressor cannot zip again afterwards.
				while (_memoryStreamPool.Count > 0)
				{
					_memoryStreamPool.Obtain().Dispose();
				}
				_memoryStreamPool = null;
			}
		}
	}
}
