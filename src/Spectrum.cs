using System;

namespace NaturalOcean
{
    /// <summary>
    /// The state of the local sea: the wind and its fetch, the water's depth and gravity,
    /// and a swell with its own height, period and heading.
    /// </summary>
    public struct SeaState
    {
        /// <summary>Metres per second.</summary>
        public float Wind;

        /// <summary>The heading of the wind, in radians.</summary>
        public float WindTo;

        /// <summary>Metres.</summary>
        public float Fetch;

        /// <summary>Metres, zero for deep water.</summary>
        public float Depth;

        /// <summary>Metres of height, the swell's own rather than the wind's.</summary>
        public float Swell;

        /// <summary>Seconds, the dominant period of the swell.</summary>
        public float SwellPeriod;

        /// <summary>The swell's heading, in radians.</summary>
        public float SwellTo;

        /// <summary>Metres per square second: a body's surface gravity.</summary>
        public float Gravity;

        public float Air;

        /// <summary>
        /// Brings an angle into [-pi, pi], so headings just either side of pi compare as close.
        /// </summary>
        static float Angle(float a)
        {
            while (a > Math.PI) a -= 2f * (float)Math.PI;
            while (a < -Math.PI) a += 2f * (float)Math.PI;
            return a;
        }

        /// <summary>
        /// Whether two states are close enough that the sea need not be built again.
        /// </summary>
        public bool Near(in SeaState o)
        {
            // Fetch and depth are compared relative to their size, at 2 and 3 percent, with
            // absolute limits of 0.02 and 0.03 m below 1 m.
            return Math.Abs(Wind - o.Wind) < 0.05f
                && Math.Abs(Angle(WindTo - o.WindTo)) < 0.01f
                && Math.Abs(Fetch - o.Fetch) < 0.02f * Math.Max(1f, Fetch)
                && Math.Abs(Depth - o.Depth) < 0.03f * Math.Max(1f, Depth)
                && Math.Abs(Swell - o.Swell) < 0.01f
                && Math.Abs(SwellPeriod - o.SwellPeriod) < 0.05f
                && Math.Abs(Angle(SwellTo - o.SwellTo)) < 0.01f
                && Math.Abs(Gravity - o.Gravity) < 0.001f
                && Math.Abs(Air - o.Air) < 0.01f;
        }
    }

    /// <summary>
    /// The sea's wave spectrum: the wind sea and the swell, as energy per wavenumber.
    /// </summary>
    internal static class Spectrum
    {
        /// <summary>
        /// The cubic term of the dispersion, omega^2 = g k + Skin k^3.
        /// </summary>
        public const double Skin = 7.3e-05;

        /// <summary>
        /// The significant height of the wind sea for its wind and fetch, capped at the fully
        /// developed sea.
        /// </summary>
        public static double WindHeight(in SeaState s)
        {
            double g = s.Gravity, u = Math.Max(s.Wind, 1e-2);
            // Dimensionless fetch g F / u^2, with fetch taken as at least 100 m. With u 10 m/s, g
            // 9.81 and F 100 km, x is 9810 and the height is 0.0016 * sqrt(9810) * 100 / 9.81,
            // about 1.6 m. The 0.21 cap is reached near x = 17200.
            double x = Math.Max(1.0, g * Math.Max(s.Fetch, 100.0) / (u * u));
            return Math.Min(0.21, 0.0016 * Math.Sqrt(x)) * u * u / g;
        }

        /// <summary>
        /// The angular frequency of the wind sea's peak for its wind and fetch.
        /// </summary>
        public static double Peak(in SeaState s)
        {
            double g = s.Gravity, u = Math.Max(s.Wind, 1e-2);
            // The cap at 22000 fixes the peak once the sea is fully developed. For the same
            // example the peak is 22 * 0.981 / 21.4, about 1.0 rad/s.
            double x = Math.Min(22000.0, Math.Max(1.0, g * Math.Max(s.Fetch, 100.0) / (u * u)));
            return 22.0 * (g / u) * Math.Pow(x, -1.0 / 3.0);
        }

        static double LogGamma(double x)
        {
            // Lanczos series for ln Gamma(x), for x > 0.
            double[] g = { 76.18009172947146, -86.50532032941678, 24.01409824083091, -1.231739572450155, 0.001208650973866179, -0.000005395239384953 };
            double x1 = x, tmp = x + 5.5;
            tmp -= (x + 0.5) * Math.Log(tmp);
            double ser = 1.000000000190015;
            for (int i = 0; i < 6; i++) ser += g[i] / ++x1;
            return -tmp + Math.Log(2.5066282746310007 * ser / x);
        }

        /// <summary>
        /// The angular frequency of a wavenumber over a depth, and the slope of the
        /// dispersion at it.
        /// </summary>
        public static double Swing(double k, double depth, double g, out double slope)
        {
            // theta is d/dk of g k + Skin k^3, that is g + 3 Skin k^2, so its 0.000219 must follow
            // Skin.
            double o = g * k + Skin * k * k * k, theta = g + 0.000219 * k * k;
            double omega;
            // Past k d = 20, tanh is 1 in double precision, so the deep-water form is used. A
            // depth of zero also means deep water.
            if (depth > 0 && k * depth < 20)
            {
                double t = Math.Tanh(k * depth);
                omega = Math.Sqrt(o * t);
                // d omega / dk by the chain rule. The floor on omega keeps k near zero from
                // dividing by zero.
                slope = (theta * t + o * depth * (1 - t * t)) / (2 * Math.Max(omega, 1e-9));
            }
            else
            {
                omega = Math.Sqrt(o);
                slope = theta / (2 * Math.Max(omega, 1e-9));
            }
            return omega;
        }

        static double Jonswap(double omega, in SeaState s, double peak)
        {
            if (omega <= 0) return 0;
            double g = s.Gravity, u = Math.Max(s.Wind, 1e-2);
            double x = Math.Min(22000.0, Math.Max(1.0, g * Math.Max(s.Fetch, 100.0) / (u * u)));
            // The peak enhancement falls away as the sea nears full development.
            double gamma = x < 10000 ? 3.3 : 3.3 + (0.7 - 3.0) * (x - 10000) / 12000;
            double sigma = omega <= peak ? 0.07 : 0.09;
            double r = Math.Exp(-(omega - peak) * (omega - peak) / (2 * sigma * sigma * peak * peak));
            // No level constant appears here; Scale sets the overall level.
            double spectrum = g * g / Math.Pow(omega, 5) * Math.Exp(-1.25 * Math.Pow(peak / omega, 4)) * Math.Pow(gamma, r);
            if (s.Depth > 0)
            {
                // The shallow-water limit on the spectrum.
                double kx = omega * Math.Sqrt(s.Depth / g);
                // The factor is 0.5 at kx = 1 and 1 at kx = 2 from both sides, so it has no jumps.
                spectrum *= kx <= 1 ? 0.5 * kx * kx : kx < 2 ? 1 - 0.5 * (2 - kx) * (2 - kx) : 1;
            }
            return spectrum;
        }

        /// <summary>
        /// The overall level of a synthesis: what makes the spectrum's variance that of the
        /// wind sea's height.
        /// </summary>
        public static double Scale(in SeaState s)
        {
            double peak = Peak(s);
            double norm = 0;
            // Midpoint rule on steps of 2 percent of omega, from 0.33 to 40 times the peak.
            double omega = peak * 0.33;
            while (omega < peak * 40.0)
            {
                double d = omega * 0.02;
                norm += Jonswap(omega + 0.5 * d, s, peak) * d;
                omega += d;
            }
            double h = WindHeight(s);
            // The significant height is 4 sqrt(m0), so the spectrum's area must be h^2 / 16.
            return norm > 1e-12 ? h * h / (16.0 * norm) : 0;
        }

        /// <summary>
        /// The energy of the wind sea and of the swell at a wavenumber, and its angular
        /// frequency.
        /// </summary>
        public static void At(double kx, double kz, in SeaState s, double scale, double peak, out double wind, out double swell, out double omega)
        {
            wind = swell = omega = 0;
            double k = Math.Sqrt(kx * kx + kz * kz);
            if (k < 1e-9) return;
            omega = Swing(k, s.Depth, s.Gravity, out double slope);
            double way = Math.Atan2(kz, kx);
            if (s.Wind > 0.05f && scale > 0)
            {
                // Spreading power at the peak, with the inverse wave age peak * U / g floored at
                // 0.5.
                double peakRate = 11.5 * Math.Pow(Math.Max(peak * s.Wind / s.Gravity, 0.5), -2.5);
                // The spreading is sharpest at the peak and widens away from it.
                double rate = omega <= peak ? peakRate * Math.Pow(omega / peak, 5) : peakRate * Math.Pow(omega / peak, -2.5);
                rate = Math.Min(Math.Max(rate, 2.2), 60);
                // slope / k turns energy per frequency and heading into energy per unit area of
                // wavenumber.
                wind = scale * Jonswap(omega, s, peak) * Spread(Wrap(way - s.WindTo), rate) * slope / k;
            }
            // A second, weaker band follows: 0.6 of the height, 0.8 of the period, 1.25 radians
            // off the heading.
            if (s.Swell > 0.01f && s.SwellPeriod > 1)
                swell = SwellBand(omega, way, s.Swell, s.SwellPeriod, s.SwellTo, k, slope)
                      + SwellBand(omega, way, 0.6f * s.Swell, 0.8f * s.SwellPeriod, s.SwellTo + 1.25f, k, slope);
        }

        /// <summary>
        /// The directional spreading about a heading: cos(off/2) to the 2 * sharp-th power,
        /// normalized.
        /// </summary>
        static double Spread(double off, double sharp)
        {
            double c = Math.Cos(0.5 * off);
            if (c <= 0) return 0;
            // The Gamma factor makes the integral over [-pi, pi] equal 1. Within that range c is
            // zero only at exactly plus or minus pi.
            return Math.Exp(LogGamma(sharp + 1) - LogGamma(sharp + 0.5)) / (2 * Math.Sqrt(Math.PI)) * Math.Pow(c * c, sharp);
        }

        static double SwellBand(double omega, double way, double height, double period, double to, double k, double slope)
        {
            // A unit-area Gaussian in omega, 9 percent of its peak wide. Times h^2 / 16, its area
            // is the swell's variance.
            double peak = 2 * Math.PI / period, sigma = 0.09 * peak;
            double e = Math.Exp(-(omega - peak) * (omega - peak) / (2 * sigma * sigma)) / (sigma * Math.Sqrt(2 * Math.PI));
            return height * height / 16 * e * Spread(Wrap(way - to), 18) * slope / k;
        }

        static double Wrap(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }
    }
}
