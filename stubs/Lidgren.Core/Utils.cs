// Replaces part of the Lidgren.Core library for this project: MathUtils, CoreException,
// TimeService, DevLog, DisposeUtils and the span read/write extensions.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Lidgren.Core
{
	public static class MathUtils
	{
		public static T Min<T>(T a, T b) where T : INumber<T> => a < b ? a : b;
		public static T Max<T>(T a, T b) where T : INumber<T> => a > b ? a : b;

		public static T Clamp<T>(T value, T min, T max) where T : INumber<T>
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		/// <summary>
		/// Eased interpolation from 'from' to 'to'; t is clamped to 0..1
		/// </summary>
		public static double SmoothStep(double from, double to, double t)
		{
			t = Clamp(t, 0.0, 1.0);
			return from + (to - from) * (t * t * (3.0 - 2.0 * t));
		}

		/// <summary>
		/// Returns the smallest prime that is at least min (and at least 2)
		/// </summary>
		public static int GetPrime(int min)
		{
			for (int candidate = Math.Max(min, 2); ; candidate++)
			{
				if (candidate == 2 || (candidate & 1) != 0)
				{
					bool isPrime = true;
					for (int div = 3; (long)div * div <= candidate; div += 2)
					{
						if (candidate % div == 0)
						{
							isPrime = false;
							break;
						}
					}
					if (isPrime)
						return candidate;
				}
			}
		}
	}

	public class CoreException : Exception
	{
		public CoreException(string message, Exception? innerException = null) : base(message, innerException)
		{
		}

		[DoesNotReturn]
		public static void Throw(string message, Exception? innerException = null)
		{
			throw new CoreException(message, innerException);
		}
	}

	/// <summary>
	/// Time on a monotonic clock (Stopwatch ticks)
	/// </summary>
	public static class TimeService
	{
		private static readonly long s_startTicks = Stopwatch.GetTimestamp();

		/// <summary>
		/// Seconds since this process first used the TimeService
		/// </summary>
		public static double Wall
		{
			get
			{
				long start = s_startTicks; // read first: the first read sets it
				return TicksToSeconds(Stopwatch.GetTimestamp() - start);
			}
		}

		public static double TicksToSeconds(long ticks) => (double)ticks / Stopwatch.Frequency;
		public static double TicksToMilliSeconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

		/// <summary>
		/// Short human readable duration, such as "850 ms", "12.3 s", "4m 05s" or "2h 07m"
		/// </summary>
		public static string CompactDuration(double seconds)
		{
			if (seconds < 1.0)
				return ((int)Math.Round(seconds * 1000.0)).ToString() + " ms";
			if (seconds < 60.0)
				return seconds.ToString("0.0") + " s";
			var span = TimeSpan.FromSeconds(seconds);
			if (span.TotalHours < 1.0)
				return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
			return $"{(int)span.TotalHours}h {span.Minutes:00}m";
		}
	}

	/// <summary>
	/// Developer log; goes to the trace listeners (the debugger output by default)
	/// </summary>
	public static class DevLog
	{
		public static void WriteLine(string message)
		{
			Trace.WriteLine(message);
		}
	}

	public static class DisposeUtils
	{
		/// <summary>
		/// Sets the field to null, then disposes what it held; an exception from Dispose goes to
		/// onException if given, else it's thrown
		/// </summary>
		public static void Dispose<T>(ref T? disposable, Action<Exception>? onException) where T : class, IDisposable
		{
			var item = Interlocked.Exchange(ref disposable, null);
			if (item == null)
				return;
			try
			{
				item.Dispose();
			}
			catch (Exception ex) when (onException != null)
			{
				onException(ex);
			}
		}
	}

	/// <summary>
	/// Reads and writes values at the start of a span and moves the span past them
	/// </summary>
	public static class SpanExtensions
	{
		public static void WriteUInt32(this ref Span<byte> span, uint value)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(span, value);
			span = span.Slice(sizeof(uint));
		}

		public static uint ReadUInt32(this ref ReadOnlySpan<byte> span)
		{
			uint value = BinaryPrimitives.ReadUInt32LittleEndian(span);
			span = span.Slice(sizeof(uint));
			return value;
		}
	}
}
