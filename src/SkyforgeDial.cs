/*
 * Renders a round day/night dial into a 128×128 RGBA byte buffer. Build fills static per-pixel
 * planes by 4×4 supersampling: coverage, rim colour, face texture, ray darkening, overlays and
 * orb. It runs either on a thread-pool worker queued by BuildAsync or on the first Paint, and
 * buildLock with the ready flag keep a successful build from being repeated. Paint works out the
 * sun's declination, altitude and hour angle from the sunrise and sunset fractions. It then calls
 * BuildSeason to rebuild the arm, night and star planes when the arm angles change, and composites
 * all planes with time-dependent colours and a gnomon shadow.
 */
using System;
using System.Threading;

namespace FenbeTec
{
    // Main-menu day/night dial: graphite rim with rivets and a cool lip, a
    // filigree of hour rays inside, a centre gnomon casting a shadow during the
    // day, the sunrise/sunset arms of the season and a field of stars on the
    // night side.
    //
    // Everything is expressed in dial-local units: x right, y up, with the dial
    // circle at unit radius and the dial pivot at (0, -OY). Four-times
    // supersampled.
    //
    // The time-independent planes are tabulated once (on a worker thread) and
    // only the cheap combine runs per frame.
    internal static class SkyforgeDial
    {
        /// <summary>
        /// Every plane is an N*N array indexed gy*N+gx, and Paint writes 4 bytes per pixel.
        /// </summary>
        internal const int N = 128;
        const double Extent = 1.12;             // local-coordinate half-width of the plate
        /// <summary>
        /// Pixel width in local units: 2.24/128 = 0.0175.
        /// </summary>
        const double PX = 2 * Extent / N;
        const int SS = 4;                        // supersample factor
        /// <summary>
        /// At 0.004375, Cov ramps an edge from full to none over ±0.0022 of its signed distance.
        /// </summary>
        const double SPX = PX / SS;             // subpixel width, sizes every outline below

        /// <summary>
        /// Radius of the glowing ring about the plate centre (0,0); hour rays, the shadow and the
        /// season arms end on it.
        /// </summary>
        const double R_RING = 0.78;
        const double R_RIM_IN = 0.93;
        const double OY = 0.18;                 // dial pivot offset, local y
        const double ORB_R = 0.075;
        const double GLOW = 1.35;

        const double RING_HW = 0.012;           // ring half-width
        const double LAT = 0.8527678725244294;  // latitude, radians
        /// <summary>
        /// Gnomon height; Paint divides it by tan(altitude) to get the shadow length.
        /// </summary>
        const double GNOMON = 0.36705882352941177;
        const double SHADOW_MIN = 0.27529411764705886; // shortest shadow drawn
        const int STARS = 160;

        /// <summary>
        /// Measures the mean and the largest deviation of both noise sums on a 256×256 grid over
        /// the plate, so that Fbm can centre them on zero and scale them to roughly -1..1.
        /// </summary>
        static void NoiseStats()
        {
            // Neutral values make Fbm return raw sums while they are being measured.
            fineMean = 0; fineMax = 1; stoneMean = 0; stoneMax = 1;
            // Sentinels outside the [0,1) noise range, so the first sample replaces them.
            double fM = 9, fX = -9, sm = 9, sx = -9;
            const int S = 256;
            for (int j = 0; j < S; ++j) for (int i = 0; i < S; ++i)
            {
                double x = (i + 0.5) / S * 2 * Extent - Extent;
                double y = (j + 0.5) / S * 2 * Extent - Extent;
                double a = Fbm(x, y, true), b = Fbm(x, y, false);
                fineMean += a; stoneMean += b;
                if (a < fM) fM = a; if (a > fX) fX = a;
                if (b < sm) sm = b; if (b > sx) sx = b;
            }
            fineMean /= S * S; stoneMean /= S * S;
            // Half-range is the larger distance from the mean to the max or the min, floored at
            // 1e-6 so a constant noise never divides by zero.
            fineMax = Math.Max(Math.Max(fX - fineMean, fineMean - fM), 1e-6);
            stoneMax = Math.Max(Math.Max(sx - stoneMean, stoneMean - sm), 1e-6);
        }

        // ---- tabulated, time-independent planes (built once, on a worker) ------

        static float[] coverage, rimR, rimG, rimB, faceT, faceTO, inner, linK, halo, ovK, ovR, ovG, ovB;
        /// <summary>
        /// Overlays are applied in Paint as colour*K + RGB, where K is the transmittance of what
        /// lies below.
        /// </summary>
        static float[] gnK, gnR, gnG, gnB, orbG, orbCore, orbIn;
        /// <summary>
        /// rx and ry are the pixel centre relative to the pivot; pa is its angle from straight up,
        /// positive clockwise.
        /// </summary>
        static float[] rx, ry, pa;               // frame-invariant per-pixel geometry
        /// <summary>
        /// Rebuilt by BuildSeason, not by Build.
        /// </summary>
        static float[] hzK, hzR, hzG, hzB;       // season arms overlay
        /// <summary>
        /// night is 0 or 1; star is capped at 1 and is zero off the night side.
        /// </summary>
        static float[] star, night;              // star field, night-side mask
        /// <summary>
        /// Each value is in [0,1) from Rand: starU picks the angle, starV the distance from the
        /// pivot, starW the width and brightness.
        /// </summary>
        static double[] starU, starV, starW;     // fixed stars (angle, depth, size)

        /// <summary>
        /// Set only after a Build completes; volatile, so Paint's unlocked check sees planes that a
        /// worker finished.
        /// </summary>
        static volatile bool ready;
        /// <summary>
        /// Set to 1 by the first BuildAsync and never cleared, so later calls queue nothing.
        /// </summary>
        static int building;
        static readonly object buildLock = new object();
        /// <summary>
        /// If a worker Build throws, ready stays false and Paint builds the planes itself.
        /// </summary>
        internal static volatile string BuildError;
        internal static bool Ready { get { return ready; } }

        // Build once, on a worker thread.
        internal static void BuildAsync()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and queues the
            // work.
            if (Interlocked.Exchange(ref building, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                // The second ready check under the lock skips the build if Paint has meanwhile
                // built the planes on its own thread.
                try { lock (buildLock) if (!ready) { Build(); ready = true; } }
                catch (Exception ex) { BuildError = ex.Message; }
            });
        }

        // Hour angle H projected onto the dial plane at the dial's latitude.
        internal static double DialAngle(double H)
        {
            // Horizontal sundial projection tan(angle) = sin(LAT)·tan(H), clockwise from straight
            // up; atan2 keeps the quadrant, so H = 0 gives 0 and H = ±π/2 gives ±π/2.
            return Math.Atan2(Math.Sin(LAT) * Math.Sin(H), Math.Cos(H));
        }

        // Fill a panel-sized RGBA plate for a 0..1 day fraction, given that day's
        // sunrise and sunset fractions.
        internal static void Paint(double frac, double sunrise, double sunset, byte[] rgba)
        {
            // If the worker has not finished, this waits for it; if none has built the planes,
            // this builds them on the calling thread.
            if (!ready) lock (buildLock) if (!ready) { Build(); ready = true; }
            // Solar noon lies midway between sunrise and sunset; for example, 0.25 and 0.75 give
            // 0.5.
            double noon = (sunrise + sunset) * 0.5;
            // The clamp keeps the day between 2% and 98% of a full day; 0.25 to 0.75 gives hs =
            // π/2.
            double hs = Clamp((sunset - sunrise) * 0.5, 0.01, 0.49) * Math.PI * 2; // day half-arc, radians
            // Follows from cos(hs) = -tan(LAT)·tan(dec): hs = π/2 gives dec = 0, and a longer day
            // makes cos(hs) negative and dec positive.
            double dec = Math.Atan(-Math.Cos(hs) / Math.Tan(LAT));                 // sun declination for this day
            // With noon 0.5, a frac of 0 gives DeltaAngle(-180) = 180, which is midnight.
            double d = DeltaAngle((frac - noon) * 360) * Math.PI / 180;              // angle east of noon, -pi..pi
            bool lit = Math.Abs(d) < hs;
            // Sine of the sun's altitude; it is clamped before Asin against rounding just past ±1.
            double alt = Math.Sin(LAT) * Math.Sin(dec) + Math.Cos(LAT) * Math.Cos(dec) * Math.Cos(d);
            double Hh = Math.Asin(Clamp(alt, -1, 1));
            double degH = Hh * 180 / Math.PI;

            double riseAng = DialAngle(-hs);
            double setAng = DialAngle(hs);
            if (riseAng != seasonRise || setAng != seasonSet) BuildSeason(riseAng, setAng);

            // Face light ramps from night at -6° altitude to full day at +3°.
            double face = Smooth01((degH + 6) / 9);
            Rgb faceC = Rgb.Lerp(FaceNight, FaceDay, face);
            // The warm tint grows up to 35° altitude, at most 0.1, and only with face light.
            double warm = Smooth01(degH / 35) * 0.1 * face;
            Rgb tint = Rgb.Lerp(White, new Rgb(1.9, 1.5, 0.9), warm);
            Rgb greenC = Rgb.Lerp(Glow, Gold, warm * 0.8);

            // By day the night side of the face darkens by up to 22%; at night windowK is 0.
            double windowK = 0.22 * face;
            double bloomA = 0.35100000000000003 * (0.6 + 0.4 * face);
            // Star strength runs from 1.1 at night (face 0) to 0.242 in full day; R_RING only acts
            // as a weight of 0.78 here.
            double starA = (0.22 + R_RING * (1 - face)) * 1.1;
            // Overall brightness scale, from 0.72 at night to 1 by day.
            double vis = 0.72 + 0.28 * face;
            // sunK reaches 1 at 2.5° altitude and is 0 whenever lit is false.
            double sunK = lit ? Smooth01(degH / 2.5) : 0;   // shadow fades in just after sunrise

            // Shadow direction and length for the current sun.
            double wE = 0, wN = 0, tMin = 0;
            if (sunK > 0)
            {
                // Dial angle of the current hour angle, as a unit vector from the pivot.
                double H = DialAngle(d);
                wE = Math.Sin(H); wN = Math.Cos(H);
                // Altitude is floored at 0.02 rad so the length stays finite near the horizon; the
                // length is then kept between SHADOW_MIN and 0.01 short of the ring along that
                // direction.
                tMin = Clamp(GNOMON / Math.Tan(Math.Max(Hh, 0.02)), SHADOW_MIN, RayToCircle(H, R_RING) - 0.01);
            }

            // The per-frame combine uses only table lookups and arithmetic, in a fixed layering
            // order; rgba must hold at least N*N*4 bytes.
            for (int n = 0; n < N * N; ++n)
            {
                int o = n * 4;
                double k = coverage[n];
                // Pixels off the plate are written fully transparent and skip every plane.
                if (k <= 0)
                {
                    rgba[o] = rgba[o + 1] = rgba[o + 2] = rgba[o + 3] = 0;
                    continue;
                }

                // gate is 1 on the day side and 1 - windowK on the night side.
                double gate = 1 - windowK * night[n];
                // Rim colour is baked in; the face is time-coloured texture plus a highlight, and
                // only the highlight takes the warm tint.
                double R = rimR[n] + faceC.R * gate * (faceT[n] + tint.R * faceTO[n]);
                double G = rimG[n] + faceC.G * gate * (faceT[n] + tint.G * faceTO[n]);
                double B = rimB[n] + faceC.B * gate * (faceT[n] + tint.B * faceTO[n]);
                // linK falls to 0.2 on a fully covered thick ray, and the colour is pulled toward
                // Line by 1 - linK.
                double m = linK[n]; R = R * m + Line.R * (1 - m); G = G * m + Line.G * (1 - m); B = B * m + Line.B * (1 - m);
                m = hzK[n]; R = R * m + hzR[n]; G = G * m + hzG[n]; B = B * m + hzB[n];

                // The shadow falls only inside the filigree disc and only while the sun is up.
                if (sunK > 0 && inner[n] > 0)
                {
                    double fe = rx[n], fn = ry[n];
                    // proj is the distance along the shadow direction; perp is the distance across
                    // it.
                    double proj = fe * wE + fn * wN;
                    double perp = Math.Abs(fe * wN - fn * wE);
                    // The shadow half-width widens from 0.03 at the pivot to 0.055 at the tip.
                    double len = 0.03 + 0.025 * Clamp(proj / tMin, 0, 1);
                    // The first Cov covers 0.02 ≤ proj ≤ tMin; it is multiplied by the width term,
                    // 85% opacity, the inner mask and sunK.
                    double cov = Cov(Math.Max(proj - tMin, 0.02 - proj), PX) * Cov(perp - len, PX) * 0.85 * inner[n] * sunK;
                    if (cov > 0)
                    {
                        R = R * (1 - cov) + Shadow.R * cov;
                        G = G * (1 - cov) + Shadow.G * cov;
                        B = B * (1 - cov) + Shadow.B * cov;
                    }
                }

                // Ring bloom is 0.351 in full day and 0.211 at night.
                double hb = halo[n] * bloomA;
                R += Glow.R * hb; G += Glow.G * hb; B += Glow.B * hb;
                m = ovK[n]; R = R * m + ovR[n]; G = G * m + ovG[n]; B = B * m + ovB[n];
                double tw = star[n] * starA;
                R += Star.R * tw; G += Star.G * tw; B += Star.B * tw;
                m = gnK[n]; R = R * m + gnR[n]; G = G * m + gnG[n]; B = B * m + gnB[n];

                // Centre orb: glow, tinted core, bright centre
                double bow = orbG[n];
                double core = orbCore[n], ctr = orbIn[n];
                // The core replaces the glow-lifted colour with greenC, then ctr blends toward
                // white.
                R = ((R + greenC.R * bow) * (1 - core) + greenC.R * core) * (1 - ctr) + ctr;
                G = ((G + greenC.G * bow) * (1 - core) + greenC.G * core) * (1 - ctr) + ctr;
                B = ((B + greenC.B * bow) * (1 - core) + greenC.B * core) * (1 - ctr) + ctr;

                // After vis scales the colour, clamping keeps each channel in 0..1 for the byte
                // conversion.
                R = Clamp(R * vis, 0, 1); G = Clamp(G * vis, 0, 1); B = Clamp(B * vis, 0, 1);
                // Rim and halo planes count off-plate subsamples as zero, so edge pixels come out
                // scaled by coverage; dividing by k restores straight colour to pair with alpha k.
                if (k < 1) { R = Math.Min(R / k, 1); G = Math.Min(G / k, 1); B = Math.Min(B / k, 1); }
                rgba[o] = (byte)(R * 255 + 0.5);
                rgba[o + 1] = (byte)(G * 255 + 0.5);
                rgba[o + 2] = (byte)(B * 255 + 0.5);
                rgba[o + 3] = (byte)(k * 255 + 0.5);
            }
        }

        // ---- tabulation builders ----

        static void Build()
        {
            int total = N * N;
            coverage = new float[total]; rimR = new float[total]; rimG = new float[total]; rimB = new float[total];
            faceT = new float[total]; faceTO = new float[total]; inner = new float[total];
            linK = new float[total]; halo = new float[total];
            ovK = new float[total]; ovR = new float[total]; ovG = new float[total]; ovB = new float[total];
            gnK = new float[total]; gnR = new float[total]; gnG = new float[total]; gnB = new float[total];
            orbG = new float[total]; orbCore = new float[total]; orbIn = new float[total];
            rx = new float[total]; ry = new float[total]; pa = new float[total];
            hzK = new float[total]; hzR = new float[total]; hzG = new float[total]; hzB = new float[total];
            star = new float[total]; night = new float[total];

            // Fbm normalises with these statistics, so they must exist before the first sample
            // below.
            NoiseStats();

            // Hour rays 3..21 (hour 12 straight up), each reaching the ring.
            var dayAng = new double[19]; var dayLen = new double[19];
            // (k-12)*15° is the hour angle, so index 0 is hour 3 and index 9 is noon at dial angle
            // 0.
            for (int k = 3; k <= 21; ++k)
            {
                dayAng[k - 3] = DialAngle((k - 12) * 15 * Math.PI / 180);
                // Rays start at the pivot, so their length is measured from there to the ring.
                dayLen[k - 3] = RayToCircle(dayAng[k - 3], R_RING);
            }

            // Hour ticks outside the ring (hours 4..20), every third one longer.
            var handSx = new double[17]; var handSy = new double[17];
            var handNx = new double[17]; var handNy = new double[17]; // along the tick, across it
            var handLen = new double[17]; var handHw = new double[17];
            // Long ticks are hours 6, 9, 12, 15 and 18.
            for (int k = 4; k <= 20; ++k)
            {
                int h = k - 4;
                double ang = DialAngle((k - 12) * 15 * Math.PI / 180);
                bool longTick = (k % 3 == 0);
                // Each tick lies on its hour's ray from the pivot, between the circles of radius
                // 0.81 and 0.865 (long) or 0.84 (short) about the plate centre.
                double r = RayToCircle(ang, 0.81);
                double rE = RayToCircle(ang, 0.81 + (longTick ? 0.055 : 0.03));
                handNx[h] = Math.Sin(ang); handNy[h] = Math.Cos(ang);
                handSx[h] = r * handNx[h]; handSy[h] = -OY + r * handNy[h];
                handLen[h] = rE - r;
                // Half-widths of 3 or 1.5 subpixels, that is 0.013 or 0.0066.
                handHw[h] = (longTick ? 3.0 : 1.5) * SPX;
            }

            // erf(x/(σ√2)) is the Gaussian CDF, so this blur is a Gaussian of standard deviation
            // 0.014.
            double blur = 0.014000000000000002 * Math.Sqrt(2); // tick glow softness
            Rgb windowGlow = Rgb.Lerp(Glow, White, 0.4);
            Rgb gR = Rgb.Lerp(Glow, White, 0.35);

            // Measured from the pivot, so the gnomon top is at local y = -0.18 + 0.96 = 0.78, the
            // top of the ring.
            const double innerR = 0.96;

            for (int gy = 0; gy < N; ++gy)
            for (int gx = 0; gx < N; ++gx)
            {
                int n = gy * N + gx;
                double lx = (gx + 0.5) * PX - Extent, ly = (gy + 0.5) * PX - Extent;
                rx[n] = (float)lx; ry[n] = (float)(ly + OY);
                pa[n] = (float)Math.Atan2(lx, ly + OY);
                // Neutral overlays are written before the early skip, so skipped pixels still
                // multiply by 1.
                linK[n] = ovK[n] = gnK[n] = hzK[n] = 1;
                // 1.0175 is 1 + PX; subsamples lie within 0.0093 of the centre, so every skipped
                // pixel has zero coverage.
                if (Math.Sqrt(lx * lx + ly * ly) > 1.0175) continue;

                double sum = 0, sR = 0, sG = 0, sB = 0, sTn = 0, sTo = 0, sIn = 0;
                double sLin = 0, sHalo = 0;
                double sOK = 0, sOR = 0, sOG = 0, sOB = 0;
                double sGK = 0, sGR = 0, sGG = 0, sGB = 0;
                double sBow = 0, sCore = 0, sCt = 0;
                // 16 subsamples per pixel, at ±1/8 and ±3/8 of PX.
                for (int i = 0; i < SS; ++i) for (int j = 0; j < SS; ++j)
                {
                    double u = lx + ((j + 0.5) / SS - 0.5) * PX;
                    double v = ly + ((i + 0.5) / SS - 0.5) * PX;
                    double rad = Math.Sqrt(u * u + v * v);
                    // cu and cv are relative to the pivot; the face highlight, the ray culling and
                    // the orb are centred there.
                    double cu = u, cv = v + OY, cRad = Math.Sqrt(cu * cu + cv * cv);

                    // plate coverage
                    double c = Cov(rad - 1, SPX);
                    sum += c;

                    // pf is the fine noise and pt the coarse one.
                    double pf = Fbm(u, v, true);
                    double pt = Fbm(u, v, false);

                    // rim band: graphite metal with a sheen, a lip line, rivets
                    // and their shading
                    double mask = c * (1 - Cov(rad - R_RIM_IN, SPX));
                    // ±10% grain times a diagonal sheen that is brighter toward the upper left and
                    // fades in from R_RIM_IN to the outer edge.
                    double fm = (1 + 0.1 * pf)
                        * (1 + 0.35 * ((-u + v) / 1.4) * SmoothStep(R_RIM_IN, 1, rad))
                        * mask;
                    double fR = Iron.R * fm, fG = Iron.G * fm, fB = Iron.B * fm;
                    // A lip ring of half-width 0.01 at radius 0.942, blended at 35%.
                    double dv = Cov(Math.Abs(rad - 0.9420000000000001) - 0.01, SPX) * 0.35;
                    fR = fR * (1 - dv) + Lip.R * dv; fG = fG * (1 - dv) + Lip.G * dv; fB = fB * (1 - dv) + Lip.B * dv;
                    // Rivets sit at radius 0.965 and have radius 0.022, so only samples beyond
                    // 0.92 can touch them.
                    if (rad > 0.92)
                        for (int k = 0; k < 12; ++k)
                        {
                            // Twelve rivets every 30°, offset by 15°.
                            double ang = (k * 30 + 15) * Math.PI / 180;
                            double fu = 0.965 * Math.Sin(ang), fv = 0.965 * Math.Cos(ang), dist = Math.Sqrt((u - fu) * (u - fu) + (v - fv) * (v - fv)) - 0.022;
                            if (dist <= 0.05)
                            {
                                dv = Cov(dist, SPX);
                                fR = fR * (1 - dv) + Rivet.R * dv; fG = fG * (1 - dv) + Rivet.G * dv; fB = fB * (1 - dv) + Rivet.B * dv;
                                // side > 0 on the lower-right half; Sign makes the shade, a disc
                                // 0.01 larger than the rivet, 60% there, 30% on the diagonal and
                                // absent elsewhere.
                                double side = u - fu - (v - fv);
                                dv = Cov(dist - 0.01, SPX) * (0.5 + 0.5 * Math.Sign(side)) * 0.6;
                                fR = fR * (1 - dv) + RivetShade.R * dv; fG = fG * (1 - dv) + RivetShade.G * dv; fB = fB * (1 - dv) + RivetShade.B * dv;
                            }
                        }
                    // fOut is 1 inside R_RIM_IN, so rim colour is kept only outside it and face
                    // texture only inside it.
                    double fOut = Cov(rad - R_RIM_IN, SPX);
                    sR += fR * (1 - fOut); sG += fG * (1 - fOut); sB += fB * (1 - fOut);

                    // face texture and its highlight
                    double ln = 1 + 0.1 * pt + Math.Sin(Math.Atan2(u, v) * 180 + pf * 6) * 0.05;
                    // The highlight is 0.295 at the pivot and falls by e^-1 every 0.45.
                    double el = Math.Exp(-cRad / 0.45) * 0.29500000000000004;
                    sTn += fOut * ln;
                    sTo += fOut * ln * el;

                    // filigree of hour rays inside
                    double ink = Cov(rad - 0.768, SPX);
                    // ink also becomes the inner plane, which bounds the shadow in Paint.
                    sIn += ink;
                    double axial = 1;
                    if (ink > 0)
                    {
                        double wR = 0, wC = 0;
                        double slotAng = Math.Atan2(cu, cv);
                        // Subtracting 0.1 means samples near the pivot are never culled.
                        double capR = Math.Max(cRad - 0.1, 0);
                        for (int k = 0; k < 19; ++k)
                        {
                            double ka = dayAng[k];
                            double da = Math.Abs(Math.IEEERemainder(slotAng - ka, 2 * Math.PI));
                            // Culls rays more than 1.4 rad away, or rays whose line passes clearly
                            // more than 0.03 from the sample.
                            if (da > 1.4) continue;
                            if (capR * Math.Sin(da) > 0.03) continue;
                            double sw = Math.Sin(ka), cw = Math.Cos(ka);
                            // Each ray runs from 0.12 out from the pivot to the ring.
                            double d = SegDist(u, v, 0.12 * sw, -OY + 0.12 * cw, dayLen[k] * sw, -OY + dayLen[k] * cw);
                            // Every third ray (hours 3, 6, 9, 12, 15, 18, 21) is thicker, with
                            // half-width 0.0075 against 0.0045.
                            if (k % 3 == 0) wC += Cov(d - 0.0075, SPX); else wR += Cov(d - 0.0045, SPX);
                        }
                        // Thin rays darken by up to 55% and thick ones by 80%; the sums are capped
                        // at 1 so overlapping rays do not darken further.
                        axial = (1 - Math.Min(wR, 1) * ink * 0.55) * (1 - Math.Min(wC, 1) * ink * 0.8);
                    }
                    sLin += axial;

                    // ring with its halo, and the hour ticks outside it
                    sHalo += Math.Exp(-Math.Abs(rad - R_RING) / 0.0409) * c;
                    // mO is the transmittance of what lies below, and oR/G/B is the colour laid
                    // over it.
                    double mO = 1, oR = 0, oG = 0, oB = 0;
                    {
                        double mF = Math.Abs(rad - R_RING), cov = Cov(mF - RING_HW, SPX);
                        Over(ref mO, ref oR, ref oG, ref oB, windowGlow, cov);
                        // Ticks span plate radii 0.81 to 0.865, so only this band is tested.
                        if (rad > 0.72 && rad < 0.95)
                        {
                            double spokeIn = 0, spokeLn = 0;
                            for (int k = 0; k < 17; ++k)
                            {
                                double dE = u - handSx[k], dN = v - handSy[k];
                                double along = dE * handNx[k] + dN * handNy[k];
                                double across = dE * handNy[k] - dN * handNx[k];
                                // Skips ticks more than 0.06 past their ends or 0.07 to the side.
                                if (along < -0.06 || along > handLen[k] + 0.06 || Math.Abs(across) > 0.07) continue;
                                // Box signed distance: the largest overshoot past either end or
                                // past the half-width.
                                spokeIn += Cov(Math.Max(Math.Max(-along, along - handLen[k]),
                                    Math.Abs(across) - handHw[k]), SPX);
                                // The Erf products integrate a box of half-width handHw and length
                                // handLen under a Gaussian blur of width blur, giving a soft
                                // glow around each tick.
                                spokeLn += (Erf((handHw[k] - across) / blur) + Erf((handHw[k] + across) / blur))
                                    * (Erf(along / blur) - Erf((along - handLen[k]) / blur)) * 0.25;
                            }
                            // The glow is added before the solid tick is laid over it.
                            double ctT = Math.Min(spokeLn, 1) * 0.22 * GLOW;
                            oR += Glow.R * ctT; oG += Glow.G * ctT; oB += Glow.B * ctT;
                            Over(ref mO, ref oR, ref oG, ref oB, gR, Math.Min(spokeIn, 1));
                        }
                    }
                    sOK += mO; sOR += oR; sOG += oG; sOB += oB;

                    // gnomon: a vertical bar from the pivot up to innerR, lit on
                    // the left, shaded on the right, with a soft glow
                    mO = 1; oR = 0; oG = 0; oB = 0;
                    // At |u| = 0.25 the bar glow is below e^-7.
                    if (Math.Abs(u) < 0.25)
                    {
                        // Covers 0 ≤ cv ≤ innerR, from the pivot up to the top of the ring.
                        double vert = Cov(Math.Max(cv - innerR, -cv), SPX);
                        double cov = vert * Cov(Math.Abs(u) - 0.02, SPX);
                        double ctH = Math.Exp(-Math.Max(Math.Abs(u) - 0.02, 0) / 0.03) * vert * 0.35 * GLOW;
                        oR += Glow.R * ctH; oG += Glow.G * ctH; oB += Glow.B * ctH;
                        Over(ref mO, ref oR, ref oG, ref oB, Gnomon, cov);
                        // u < -0.006 gets a 60% white highlight and u > 0.008 a 50% shade; the
                        // strip between stays plain.
                        Over(ref mO, ref oR, ref oG, ref oB, White, cov * (u < -0.006 ? 0.6 : 0));
                        Over(ref mO, ref oR, ref oG, ref oB, GnomonShade, cov * (u > 0.008 ? 0.5 : 0));
                    }
                    sGK += mO; sGR += oR; sGG += oG; sGB += oB;

                    // centre orb: glow, core disc, bright centre
                    sBow += Math.Exp(-cRad / 0.1305) * 0.5 * GLOW;
                    sCore += Cov(cRad - ORB_R, SPX);
                    sCt += Cov(cRad - 0.04125, SPX) * 0.85;

                }
                // Each sum covers SS*SS = 16 subsamples, so the divisor 16 is tied to SS = 4.
                coverage[n] = (float)(sum / 16); rimR[n] = (float)(sR / 16); rimG[n] = (float)(sG / 16); rimB[n] = (float)(sB / 16);
                faceT[n] = (float)(sTn / 16); faceTO[n] = (float)(sTo / 16); inner[n] = (float)(sIn / 16);
                linK[n] = (float)(sLin / 16); halo[n] = (float)(sHalo / 16);
                ovK[n] = (float)(sOK / 16); ovR[n] = (float)(sOR / 16); ovG[n] = (float)(sOG / 16); ovB[n] = (float)(sOB / 16);
                gnK[n] = (float)(sGK / 16); gnR[n] = (float)(sGR / 16); gnG[n] = (float)(sGG / 16); gnB[n] = (float)(sGB / 16);
                orbG[n] = (float)(sBow / 16);
                orbCore[n] = (float)(sCore / 16);
                orbIn[n] = (float)(sCt / 16);
            }

            // Fixed star positions, sizes and depths.
            starU = new double[STARS];
            starV = new double[STARS];
            starW = new double[STARS];
            // A fixed seed gives the same star pattern on every run.
            uint seed = 1010;
            // Three draws per star in this order; reordering them changes every star.
            for (int k = 0; k < STARS; ++k) { starU[k] = Rand(ref seed); starV[k] = Rand(ref seed); starW[k] = Rand(ref seed); }
        }

        // Season-dependent planes: the sunrise/sunset arms, the night-side mask
        // and the stars scattered over it.
        static void BuildSeason(double riseAng, double setAng)
        {
            // Recorded first so that Paint's comparison skips the rebuild on the next frame.
            seasonRise = riseAng; seasonSet = setAng;
            // The night arc runs clockwise from the sunset arm to the sunrise arm; rise -π/2 and
            // set π/2 give π.
            double arc = Mod2Pi(riseAng - setAng);
            double[] ang = new double[] { riseAng, setAng };
            var sx = new double[2]; var sy = new double[2];
            var seS = new double[2]; var seE = new double[2];
            for (int k = 0; k < 2; ++k)
            {
                seS[k] = Math.Sin(ang[k]); seE[k] = Math.Cos(ang[k]);
                double r = RayToCircle(ang[k], R_RING);
                sx[k] = r * seS[k]; sy[k] = -OY + r * seE[k];
            }
            for (int n = 0; n < N * N; ++n)
            {
                star[n] = 0;
                // With set π/2 and arc π, a pixel below the pivot (pa π) gives π/2 < π and is
                // night, while one above it (pa 0) gives 3π/2 and is day.
                night[n] = Mod2Pi(pa[n] - setAng) < arc ? 1 : 0;
                // fsv undoes the pivot shift in ry, giving plate y.
                double fu = rx[n], fsv = ry[n] - OY;
                hzK[n] = 1; hzR[n] = hzG[n] = hzB[n] = 0;
                // Off-plate pixels keep neutral arms but still get a night value.
                if (coverage[n] <= 0) continue;
                double dd = 9;
                for (int k = 0; k < 2; ++k)
                {
                    dd = Math.Min(dd, SegDist(fu, fsv, 0.13 * seS[k], -OY + 0.13 * seE[k], sx[k], sy[k]));
                    // Distance to each arm's end dot, less 0.1 to allow for its wider glow.
                    dd = Math.Min(dd, Math.Sqrt((fu - sx[k]) * (fu - sx[k]) + (fsv - sy[k]) * (fsv - sy[k])) - 0.1);
                }
                // Beyond this distance the arm glows are below e^-6, so the neutral overlay is
                // kept.
                if (dd > 0.22) continue;
                double me = 0, mr = 0, mg = 0, mb = 0;
                // 2×2 supersampling at ±PX/4; s4 averages the four samples.
                for (int i = 0; i < 2; ++i) for (int j = 0; j < 2; ++j)
                {
                    double u = fu + ((j + 0.5) / 2 - 0.5) * PX;
                    double v = fsv + ((i + 0.5) / 2 - 0.5) * PX;
                    double rad = Math.Sqrt(u * u + v * v);
                    // Arm lines and their glow stop at radius 0.768, as the filigree does.
                    double mk = Cov(rad - 0.768, PX / 2);
                    double mO = 1, oR = 0, oG = 0, oB = 0;
                    for (int k = 0; k < 2; ++k)
                    {
                        double d = SegDist(u, v, 0.13 * seS[k], -OY + 0.13 * seE[k], sx[k], sy[k]);
                        Over(ref mO, ref oR, ref oG, ref oB, Glow, Cov(d - 0.0055, PX / 2) * mk * 0.8);
                        double ct = Math.Exp(-d / 0.028) * mk * 0.14 * GLOW;
                        oR += Glow.R * ct; oG += Glow.G * ct; oB += Glow.B * ct;
                        double dg = Math.Sqrt((u - sx[k]) * (u - sx[k]) + (v - sy[k]) * (v - sy[k]));
                        // A white end dot of radius 0.022 on the ring, then its glow.
                        Over(ref mO, ref oR, ref oG, ref oB, White, Cov(dg - 0.022, PX / 2));
                        ct = Math.Exp(-dg / 0.05) * 0.5 * GLOW;
                        oR += Glow.R * ct; oG += Glow.G * ct; oB += Glow.B * ct;
                    }
                    me += mO; mr += oR; mg += oG; mb += oB;
                }
                double s4 = 0.25;
                hzK[n] = (float)(me * s4); hzR[n] = (float)(mr * s4); hzG[n] = (float)(mg * s4); hzB[n] = (float)(mb * s4);
            }
            for (int m = 0; m < STARS; ++m)
            {
                // Maps starU to an angle in [0, 2π).
                double H = Math.PI + (starU[m] - 0.5) * 2 * Math.PI;
                double Hs = Mod2Pi(H - setAng);
                // The 0.05 rad margin keeps stars clear of both arms.
                if (Hs > arc - 0.05 || Hs < 0.05) continue; // stars only on the night side
                // Distance from the pivot, from 0.22 up to 0.08 short of the ring.
                double v = 0.22 + starV[m] * (RayToCircle(H, R_RING) - 0.3);
                double u = v * Math.Sin(H), fv = -OY + v * Math.Cos(H);
                // Gaussian width from 0.008 to 0.02 and brightness from 0.575 to 1.15, both taken
                // from starW.
                double wSv = 0.008 + RING_HW * starW[m], spx = (0.5 + 0.5 * starW[m]) * 1.15;
                // A box of ±3 widths, where the Gaussian is e^-9, converted to pixel indices and
                // clipped to the grid.
                int x0 = Math.Max(0, (int)((u - 3 * wSv + Extent) / PX));
                int x1 = Math.Min(N - 1, (int)((u + 3 * wSv + Extent) / PX));
                int y0 = Math.Max(0, (int)((fv - 3 * wSv + Extent) / PX));
                int y1 = Math.Min(N - 1, (int)((fv + 3 * wSv + Extent) / PX));
                for (int gy = y0; gy <= y1; ++gy) for (int gx = x0; gx <= x1; ++gx)
                    {
                        double cov = 0;
                        for (int i = 0; i < SS; ++i) for (int j = 0; j < SS; ++j)
                            {
                                double du = (gx + (j + 0.5) / SS) * PX - Extent - u, dv = (gy + (i + 0.5) / SS) * PX - Extent - fv;
                                cov += Math.Exp(-(du * du + dv * dv) / (wSv * wSv));
                            }
                        star[gy * N + gx] += (float)(cov / 16 * spx);
                    }
            }
            // Overlaps are capped at 1, and night[n] removes any spill onto the day side.
            for (int n = 0; n < N * N; ++n) star[n] = Math.Min(star[n], 1) * night[n];
        }

        /// <summary>
        /// Dial angles the season planes were last built for; Paint rebuilds them when either one
        /// differs.
        /// </summary>
        static double seasonRise = -1, seasonSet = -1;

        // ---- helpers ----

        static void Over(ref double k, ref double r, ref double g, ref double b, Rgb c, double m)
        {
            if (m <= 0) return;
            // Over operator on an overlay: what lies below is scaled by k, and colour c replaces a
            // fraction m of both that and the colour already laid on.
            k *= 1 - m; r = r * (1 - m) + c.R * m; g = g * (1 - m) + c.G * m; b = b * (1 - m) + c.B * m;
        }
        /// <summary>
        /// sd = -px/2 gives 1, 0 gives 0.5, and px/2 gives 0.
        /// </summary>
        static double Cov(double sd, double px) { return Clamp(0.5 - sd / px, 0, 1); }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static double Smooth01(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
        static double SmoothStep(double e0, double e1, double x) { return Smooth01((x - e0) / (e1 - e0)); }
        /// <summary>
        /// C# % keeps the dividend's sign, so negative results are shifted up; -π/2 becomes 3π/2.
        /// </summary>
        static double Mod2Pi(double a)
        {
            const double P = 2 * Math.PI;
            a %= P; return a < 0 ? a + P : a;
        }
        /// <summary>
        /// Polynomial-exponential approximation of erf for x ≥ 0, extended to negative x as an odd
        /// function.
        /// </summary>
        static double Erf(double x)
        {
            double sgn = x < 0 ? -1 : 1; x = Math.Abs(x);
            double t = 1 / (1 + 0.3275911 * x);
            double y = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return sgn * y;
        }
        /// <summary>
        /// Wraps into (-180, 180]: 270 gives -90, and -180 gives 180.
        /// </summary>
        static double DeltaAngle(double deg)
        {
            double a = deg - Math.Floor(deg / 360) * 360;
            return a > 180 ? a - 360 : a;
        }

        // RayToCircle(θ): distance from dial pivot (0,-OY) to the circle of radius R along (sinθ, cosθ)
        static double RayToCircle(double ang, double R)
        {
            // Positive root of |(0,-OY) + t(sinθ, cosθ)| = R; straight up with R = 0.78 gives 0.18
            // + 0.78 = 0.96, straight down gives 0.6.
            double cs = Math.Cos(ang), b = -OY * cs, cd = OY * OY - R * R;
            return -b + Math.Sqrt(Math.Max(b * b - cd, 0));
        }

        /// <summary>
        /// The projection is clamped to the segment ends; 1e-9 keeps a zero-length segment from
        /// dividing by zero.
        /// </summary>
        static double SegDist(double x, double y, double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0, dy = y1 - y0; double t = Clamp(((x - x0) * dx + (y - y0) * dy) / (dx * dx + dy * dy + 1e-9), 0, 1);
            double qx = x - (x0 + t * dx), qy = y - (y0 + t * dy);
            return Math.Sqrt(qx * qx + qy * qy);
        }

        /// <summary>
        /// Components may exceed 1, as the warm tint does; they are only clamped in Paint.
        /// </summary>
        struct Rgb
        {
            public double R, G, B;
            public Rgb(double r, double g, double b) { R = r; G = g; B = b; }
            public static Rgb Lerp(Rgb a, Rgb b, double t) { return new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t); }
        }

        // ---- colours and noise ----

        static readonly Rgb Glow = new Rgb(0.80, 0.92, 1.0);
        static readonly Rgb White = new Rgb(1.0, 1.0, 1.0);
        static readonly Rgb Line = new Rgb(0.07, 0.11, 0.21);
        static readonly Rgb Shadow = new Rgb(0.02, 0.03, 0.07);
        static readonly Rgb Star = new Rgb(0.92, 0.96, 1.0);
        static readonly Rgb FaceDay = new Rgb(0.26, 0.38, 0.58);
        static readonly Rgb FaceNight = new Rgb(0.09, 0.13, 0.23);
        static readonly Rgb Iron = new Rgb(0.13, 0.14, 0.17);
        static readonly Rgb Lip = new Rgb(0.45, 0.55, 0.70);
        static readonly Rgb Rivet = new Rgb(0.62, 0.68, 0.78);
        static readonly Rgb RivetShade = new Rgb(0.20, 0.22, 0.27);
        static readonly Rgb Gnomon = new Rgb(0.84, 0.92, 1.0);
        static readonly Rgb GnomonShade = new Rgb(0.5, 0.62, 0.82);
        static readonly Rgb Gold = new Rgb(1.0, 0.88, 0.6);

        static double fineMax = 1, stoneMax = 1;

        /// <summary>
        /// Xorshift step on the seed, then the low 24 bits scaled to [0,1).
        /// </summary>
        static double Rand(ref uint s)
        {
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            return (s & 0xffffff) / 16777216.0;
        }

        /// <summary>
        /// Octave weights total 1 in both branches, and the sum is centred and scaled with the
        /// NoiseStats figures.
        /// </summary>
        static double Fbm(double x, double y, bool fine)
        {
            double v = fine
                ? 0.40 * VNoise(x, y, 32, 111) + 0.35 * VNoise(x, y, 64, 118) + 0.25 * VNoise(x, y, N, 125)
                : 0.50 * VNoise(x, y, 6, 11) + 0.25 * VNoise(x, y, 12, 18) + 0.15 * VNoise(x, y, 24, 25) + 0.10 * VNoise(x, y, 48, 32);
            return fine ? (v - fineMean) / fineMax : (v - stoneMean) / stoneMax;
        }

        static double fineMean, stoneMean;

        /// <summary>
        /// The plate span maps onto cells lattice points; -0.5 puts the points at cell centres,
        /// joined by smoothstep-eased bilinear blending.
        /// </summary>
        static double VNoise(double x, double y, int cells, int seed)
        {
            double fx = (x + Extent) / (2 * Extent) * cells - 0.5, fy = (y + Extent) / (2 * Extent) * cells - 0.5;
            int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
            double tx = fx - ix, ty = fy - iy;
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            double a = Lattice(ix, iy, cells, seed), b = Lattice(ix + 1, iy, cells, seed);
            double c = Lattice(ix, iy + 1, cells, seed), d = Lattice(ix + 1, iy + 1, cells, seed);
            return (a + (b - a) * tx) * (1 - ty) + (c + (d - c) * tx) * ty;
        }
        static double Lattice(int i, int j, int cells, int seed)
        {
            // Clamping makes points beyond the edge repeat the border values.
            i = i < 0 ? 0 : (i >= cells ? cells - 1 : i);
            j = j < 0 ? 0 : (j >= cells ? cells - 1 : j);
            // Hashes cell and seed; the low 24 bits give a value in [0,1).
            uint h = (uint)(i * 73856093 ^ j * 19349663 ^ seed * 83492791);
            h ^= h >> 13; h *= 1540483477; h ^= h >> 15;
            return (h & 0xffffff) / 16777216.0;
        }
    }
}
