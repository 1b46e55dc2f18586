// Part of the stand-in for the maker's native sync engine: reads a clip's sync WAV and finds the
// lag at which two clips' audio match best, coarse (whitened FFT cross-correlation, of block averages
// when the clips are long, and again of ever coarser block averages, where the peak that drift smears out
// stands up) then fine (direct correlation of the samples near the coarse lag), with a confidence; and the
// lag of a piece of a clip near a given lag (for the drift).
using System;
using System.IO;
using System.Text;

namespace PrileFen.DotNetWrappers
{
    internal static class AudioMatcher
    {
        const int MAX_COARSE_SIZE = 1 << 21;        // the coarse search's two signals together have at most this many samples
        const double MIN_OVERLAP_SECONDS = 2.0;     // lags with less overlap are not considered (unless a clip is shorter)
        const double FINE_MAX_SECONDS = 60.0;       // the fine search correlates at most this much of the overlap
        const double DRIFT_COARSE_RATE = 10.0;      // the coarse search is tried again at ever coarser blocks down to this many per second

        public class Signal
        {
            public float[] Samples;
            public int Rate;
            public double Seconds { get { return (double)Samples.Length / Rate; } }
        }

        public class Result
        {
            public bool Found;
            public double Lag;          // seconds from the start of the first clip to the start of the second
            public double Confidence;   // the coarse peak's height over the correlation's RMS, against the largest expected of noise over all lags searched (about 1)
        }

        public static Signal Load(string path)
        {
            int rate;
            float[] x = ReadWav(path, out rate);
            double mean = 0;
            foreach (float v in x)
                mean += v;
            mean /= Math.Max(1, x.Length);
            for (int i = 0; i < x.Length; i++)
                x[i] -= (float)mean;
            return new Signal { Samples = x, Rate = rate };
        }

        // expected: if given, only lags within window seconds of it are searched (snap)
        public static Result Match(Signal a, Signal b, double? expected, double window)
        {
            if (a.Rate != b.Rate)
                throw new InvalidDataException("sync audio files have different sample rates");
            Result result = new Result();

            // coarse: whole rate when the clips are short enough, else averaged over blocks of factor samples;
            // then again at coarser blocks (drift smears the peak of a long match at fine resolution): the most confident wins
            int first = 1, factor = 1, best = 0, count = 0;
            while ((a.Samples.Length + b.Samples.Length) / first > MAX_COARSE_SIZE)
                first *= 2;
            for (int f = first; f == first || a.Rate / f >= DRIFT_COARSE_RATE; f *= 2)
            {
                int lag;
                double peak = Coarse(a, b, expected, window, f, out lag, ref count);
                if (peak >= 0 && (!result.Found || peak > result.Confidence))
                {
                    result.Found = true;
                    result.Confidence = peak;
                    best = lag;
                    factor = f;
                }
            }
            if (!result.Found)
                return result;
            result.Confidence /= Math.Sqrt(2 * Math.Log(count + 1));
            int lagSamples = factor == 1 ? best : FineLag(a.Samples, b.Samples, best * factor, 2 * factor, (int)(FINE_MAX_SECONDS * a.Rate));
            result.Lag = (double)lagSamples / a.Rate;
            return result;
        }

        // the coarse search's peak with blocks of factor samples over the correlation's RMS (-1 if no lag can be
        // searched), its lag in blocks; count: plus the lags searched
        static double Coarse(Signal a, Signal b, double? expected, double window, int factor, out int best, ref int count)
        {
            best = 0;
            double[] ar = Decimate(a.Samples, factor), br = Decimate(b.Samples, factor);
            int na = ar.Length, nb = br.Length;
            if (na == 0 || nb == 0)
                return -1;
            double coarseRate = (double)a.Rate / factor;

            // c[L] = sum a[n + L] b[n], whitened (phase transform), for L in -(nb - 1) .. na - 1
            int size = 1;
            while (size < na + nb)
                size <<= 1;
            Array.Resize(ref ar, size);
            Array.Resize(ref br, size);
            double[] ai = new double[size], bi = new double[size];
            Fft(ar, ai, false);
            Fft(br, bi, false);
            for (int k = 0; k < size; k++)
            {
                double re = ar[k] * br[k] + ai[k] * bi[k], im = ai[k] * br[k] - ar[k] * bi[k];
                double magnitude = Math.Sqrt(re * re + im * im);
                ar[k] = magnitude > 1e-20 ? re / magnitude : 0;
                ai[k] = magnitude > 1e-20 ? im / magnitude : 0;
            }
            Fft(ar, ai, true);

            int minOverlap = Math.Min((int)(MIN_OVERLAP_SECONDS * coarseRate), Math.Min(na, nb));
            int lo = minOverlap - nb, hi = na - minOverlap;
            if (expected.HasValue)
            {
                lo = Math.Max(lo, (int)Math.Floor((expected.Value - window) * coarseRate));
                hi = Math.Min(hi, (int)Math.Ceiling((expected.Value + window) * coarseRate));
            }
            if (lo > hi)
                return -1;

            // the largest |c| (either polarity), against the RMS of c over the searched lags
            double sumSquares = 0, peak = -1;
            best = lo;
            for (int lag = lo; lag <= hi; lag++)
            {
                double c = ar[lag < 0 ? lag + size : lag];
                sumSquares += c * c;
                if (Math.Abs(c) > peak)
                {
                    peak = Math.Abs(c);
                    best = lag;
                }
            }
            count += hi - lo + 1;
            double rms = Math.Sqrt(sumSquares / (hi - lo + 1));
            return rms > 0 ? peak / rms : 0;
        }

        // Match of b's audio from from on for seconds within window of lag, its lag of b's start as Match's
        public static Result LagAt(Signal a, Signal b, double lag, double from, double seconds, double window)
        {
            int first = Math.Max(0, (int)((from + lag - window) * a.Rate)), start = (int)(from * b.Rate);
            int last = Math.Min(a.Samples.Length, (int)Math.Ceiling((from + seconds + lag + window) * a.Rate));
            Signal x = Slice(a, first, last), y = Slice(b, start, Math.Min(b.Samples.Length, start + (int)(seconds * b.Rate)));
            Result result = Match(x, y, lag + (double)(start - first) / a.Rate, window);
            result.Lag += (double)(first - start) / a.Rate;
            return result;
        }

        static Signal Slice(Signal s, int first, int last)
        {
            float[] x = new float[Math.Max(0, last - first)];
            Array.Copy(s.Samples, first, x, 0, x.Length);
            return new Signal { Samples = x, Rate = s.Rate };
        }

        static double[] Decimate(float[] x, int factor)
        {
            double[] y = new double[x.Length / factor];
            for (int k = 0; k < y.Length; k++)
            {
                double sum = 0;
                for (int i = k * factor; i < (k + 1) * factor; i++)
                    sum += x[i];
                y[k] = sum / factor;
            }
            return y;
        }

        // the lag within radius of coarse where |sum a[n + lag] b[n]| is largest, over at most maxLength samples of the overlap
        static int FineLag(float[] a, float[] b, int coarse, int radius, int maxLength)
        {
            int first = Math.Max(0, radius - coarse), last = Math.Min(b.Length, a.Length - coarse - radius);
            if (last - first < 2 * radius)
                return coarse;
            if (last - first > maxLength)
            {
                first += (last - first - maxLength) / 2;
                last = first + maxLength;
            }
            int bestLag = coarse;
            double best = -1;
            for (int lag = coarse - radius; lag <= coarse + radius; lag++)
            {
                double sum = 0;
                for (int n = first; n < last; n++)
                    sum += a[n + lag] * b[n];
                if (Math.Abs(sum) > best)
                {
                    best = Math.Abs(sum);
                    bestLag = lag;
                }
            }
            return bestLag;
        }

        // in-place radix-2 FFT; the inverse is scaled by 1/n
        static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            double[] cos = new double[n / 2], sin = new double[n / 2];
            for (int k = 0; k < n / 2; k++)
            {
                cos[k] = Math.Cos(2 * Math.PI * k / n);
                sin[k] = (inverse ? 1 : -1) * Math.Sin(2 * Math.PI * k / n);
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                int half = length / 2, step = n / length;
                for (int start = 0; start < n; start += length)
                    for (int k = 0; k < half; k++)
                    {
                        int p = start + k, q = p + half;
                        double wr = cos[k * step], wi = sin[k * step];
                        double xr = re[q] * wr - im[q] * wi, xi = re[q] * wi + im[q] * wr;
                        re[q] = re[p] - xr; im[q] = im[p] - xi;
                        re[p] += xr; im[p] += xi;
                    }
            }
            if (inverse)
                for (int i = 0; i < n; i++)
                {
                    re[i] /= n;
                    im[i] /= n;
                }
        }

        // mono samples of a PCM 16-bit or float 32-bit WAV (channels mixed)
        static float[] ReadWav(string path, out int rate)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file: " + path);
            int format = 0, channels = 0, bits = 0;
            rate = 0;
            for (long pos = 12; pos + 8 <= data.Length;)
            {
                string id = Encoding.ASCII.GetString(data, (int)pos, 4);
                long size = BitConverter.ToUInt32(data, (int)pos + 4);
                pos += 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(data, (int)pos);
                    channels = BitConverter.ToUInt16(data, (int)pos + 2);
                    rate = BitConverter.ToInt32(data, (int)pos + 4);
                    bits = BitConverter.ToUInt16(data, (int)pos + 14);
                    if (format == 0xFFFE)
                        format = BitConverter.ToUInt16(data, (int)pos + 24);
                }
                else if (id == "data")
                {
                    if (!((format == 1 && bits == 16) || (format == 3 && bits == 32)) || channels < 1)
                        throw new InvalidDataException("unsupported WAV format (" + format + ", " + bits + " bits): " + path);
                    int frameBytes = channels * bits / 8;
                    float[] samples = new float[Math.Min(size, data.Length - pos) / frameBytes];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        float sum = 0;
                        for (int c = 0; c < channels; c++)
                        {
                            int at = (int)pos + i * frameBytes + c * bits / 8;
                            sum += bits == 16 ? BitConverter.ToInt16(data, at) / 32768f : BitConverter.ToSingle(data, at);
                        }
                        samples[i] = sum / channels;
                    }
                    return samples;
                }
                pos += size + (size & 1);
            }
            throw new InvalidDataException("no audio data in WAV file: " + path);
        }
    }
}
