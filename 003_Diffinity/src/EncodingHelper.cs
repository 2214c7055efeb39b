/*
 * Checks whether a text survives a round trip through an encoding before it is saved with it.
 */
using System.Text;

namespace Diffinity
{
	public static class EncodingHelper
	{
		/// <summary>
		/// True when every character of text can be written in encoding; a null encoding (the
		/// editor's UTF-8 default) always passes.
		/// </summary>
		public static bool ValidateEncodingOk(string text, Encoding encoding)
		{
			if (encoding == null || string.IsNullOrEmpty(text))
				return true;
			var strict = (Encoding)encoding.Clone();
			strict.EncoderFallback = EncoderFallback.ExceptionFallback;
			try
			{
				strict.GetByteCount(text);
				return true;
			}
			catch (EncoderFallbackException)
			{
				return false;
			}
		}
	}
}
