/*
 * Draws and runs a frameless setup and uninstall window for Gimmick, painting every frame itself
 * and handing it to a per-pixel-alpha layered window. The constructor bakes the static artwork
 * once: a shadowed glass card over a procedural noise nebula, plus an aurora glow bitmap. It also
 * seeds a fixed starfield. A 33 ms timer then advances the animation clock, moves a finished busy
 * page on to its result page, and calls Present, which renders into the frame bitmap and pushes it
 * with UpdateLayeredWindow. Each Render rebuilds the clickable rectangles, and mouse and key input
 * map to string ids that Act uses to drive the shared Job and switch the page string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GimmickSetup {
    // Frameless, layered setup window, fully custom rendered. The shadow is baked into the layer bitmap.
    // Twinkling starfield; shooting star; glow-pulse primary button; shine sweep on the progress bar;
    // aurora glow behind the mascot, both bobbing gently.
    class SetupWindow : Form {
        /// <summary>
        /// W and H are the card size and M the margin that holds the baked shadow, all in logical
        /// units that are multiplied by s to get pixels; for example, at s = 1.25 the client area
        /// is ceil(776 * 1.25) = 970 by ceil(496 * 1.25) = 620 pixels.
        /// </summary>
        const int W = 720, H = 440, M = 28, R = 18;

        static readonly Color Violet = Color.FromArgb(139, 92, 255);
        static readonly Color Pink = Color.FromArgb(240, 98, 196);
        static readonly Color Rose = Color.FromArgb(255, 92, 128);
        static readonly Color Lilac = Color.FromArgb(200, 180, 255);
        static readonly Color Soft = Color.FromArgb(226, 220, 255);

        /// <summary>
        /// The job supplies state that is read every frame (Busy, Error, Dir, progress counters),
        /// and Act calls it to start work, check for a running Gimmick or launch.
        /// </summary>
        readonly Job job;
        /// <summary>
        /// Factor from Ui.Scale that converts logical units to pixels; the baked bitmaps use it
        /// directly, and Render applies it as a transform.
        /// </summary>
        readonly float s;
        /// <summary>
        /// layer and frame are full client-size pixel bitmaps: layer is built once, and frame is
        /// reused as the render target on every Present. logo stays null when the embedded resource
        /// is missing.
        /// </summary>
        readonly Bitmap layer, frame, logo, glow;
        readonly Star[] stars;
        /// <summary>
        /// At 33 ms per tick the timer fires roughly 30 times a second on the UI thread.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 33 };
        readonly Random rng = new Random();
        readonly Font fTitle, fTag, fBtn, fSmall, fTiny, fHead;
        /// <summary>
        /// Animation clock in seconds, advanced only by Tick (0.033 per tick); it drives twinkle,
        /// bobbing, pulses and the shine sweep.
        /// </summary>
        float t = 0;
        /// <summary>
        /// The current screen; Render switches on it to choose what to draw and therefore which ids
        /// exist in hots.
        /// </summary>
        string page;
        bool autoLaunch = true;
        /// <summary>
        /// hover is the id under the mouse, pressed is the id under the last left press, and
        /// primary is the id of the first Pill drawn in the last frame, which Enter triggers.
        /// </summary>
        string hover, pressed, primary;
        /// <summary>
        /// Toggled by the checkbox on the uninstall confirm page and passed to job.Start.
        /// </summary>
        bool removeSettings;

        // shooting star (straight gradient tail + bright head)
        float shootAt = 3f, shootT = -1f;
        /// <summary>
        /// The path is the start point plus direction times distance, with the direction a unit
        /// vector.
        /// </summary>
        float sx, sy, sdx, sdy; // start point and direction

        /// <summary>
        /// Clickable rectangles in card-local logical units, paired with their ids. They are
        /// cleared and refilled in draw order on every Render.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, string>> hots = new List<KeyValuePair<RectangleF, string>>();

        public SetupWindow(Job job) {
            this.job = job;
            s = Ui.Scale();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Text = job.Uninstaller ? "Uninstall Gimmick" : "Gimmick Setup";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The pixel size covers the card plus a shadow margin on every side, rounded up so the
            // scaled artwork is never cut off.
            int cw = (int)Math.Ceiling((W + M * 2) * s), ch = (int)Math.Ceiling((H + M * 2) * s);
            ClientSize = new Size(cw, ch);
            KeyPreview = true;

            fTitle = new Font("Segoe UI Semibold", 46, GraphicsUnit.Pixel);
            fTag = new Font("Segoe UI", 16, GraphicsUnit.Pixel);
            fBtn = new Font("Segoe UI Semibold", 17, GraphicsUnit.Pixel);
            fSmall = new Font("Segoe UI", 13.5f, GraphicsUnit.Pixel);
            fTiny = new Font("Segoe UI", 12, GraphicsUnit.Pixel);
            fHead = new Font("Segoe UI Semibold", 11.5f, GraphicsUnit.Pixel);

            // A missing resource stream yields a null logo, and Render skips drawing it.
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png"))
                logo = st != null ? new Bitmap(st) : null;

            // A fixed seed gives the same starfield on every run.
            var rand = new Random(47);
            stars = new Star[120];
            Color[] tints = { Color.White, Color.White, Color.FromArgb(214, 205, 255), Color.FromArgb(190, 215, 255), Color.FromArgb(255, 210, 236) };
            for (int i = 0; i < stars.Length; i++) {
                // Cubing a uniform value skews radii toward small stars: u = 0.5 becomes 0.125,
                // giving r ≈ 0.76, while the full range is 0.55 to 2.25.
                double u = rand.NextDouble(); u = u * u * u;
                float r = 0.55f + (float)u * 1.7f;
                float x, y;
                // Rejection sampling keeps stars 14 units inside the card and out of the two
                // header corners; stars larger than 1.0 are also redrawn while inside the central
                // block from x 130 to 590 and y 150 to 410.
                do { x = 14 + (float)rand.NextDouble() * (W - 28); y = 14 + (float)rand.NextDouble() * (H - 28); }
                while (Reserved(x, y) || (r > 1.0f && x > 130 && x < W - 130 && y > 150 && y < 410));
                // Base brightness is 0.45 to 1, twinkle speed 0.7 to 2.9 radians per second, and
                // Phase a random start angle so stars twinkle out of step.
                stars[i] = new Star { X = x, Y = y, R = r, Base = 0.45f + (float)rand.NextDouble() * 0.55f,
                    Speed = 0.7f + (float)rand.NextDouble() * 2.2f, Phase = (float)(rand.NextDouble() * Math.PI * 2),
                    C = tints[rand.Next(tints.Length)] };
            }

            layer = BuildLayer(cw, ch);
            glow = BuildGlow();
            frame = new Bitmap(cw, ch, PixelFormat.Format32bppArgb);
            // The uninstaller opens on a confirm page only when Gimmick is installed in this
            // folder, otherwise on the "nothing" page; the installer opens on the welcome page.
            page = job.Uninstaller ? (job.IsInstalledHere ? "uconfirm" : "nothing") : "welcome";
            // The timer is started only in OnShown, so ticks never run before the first Present.
            timer.Tick += (a, b) => Tick();
        }

        // Layered window without CS_DROPSHADOW; the shadow is drawn into the layer bitmap instead.
        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x00080000; // WS_EX_LAYERED
                p.Style |= 0x000A0000;  // WS_MINIMIZEBOX | WS_SYSMENU (taskbar)
                return p;
            }
        }
        /// <summary>
        /// A layered window shows nothing until UpdateLayeredWindow supplies its pixels, so one
        /// frame is presented before the timer begins.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Present(); timer.Start(); }
        /// <summary>
        /// Every closing path, including Alt+F4 and the taskbar, is refused while the job is busy.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (job.Busy) e.Cancel = true; base.OnFormClosing(e); }

        /// <summary>
        /// In logical card coordinates these are the header text strip at top left and the window
        /// buttons at top right; both stars and grain specks avoid them.
        /// </summary>
        static bool Reserved(float x, float y) { return (y < 40 && x < 270) || (y < 52 && x > W - 96); }

        // ---------- artwork: glass card (nebula background, speckle grain, custom shadow) ----------
        Bitmap BuildLayer(int pw, int ph) {
            var bmp = new Bitmap(pw, ph, PixelFormat.Format32bppArgb);
            // The nebula is computed at half these dimensions and stretched up with bilinear
            // filtering.
            int nw = (int)Math.Ceiling(W * s), nh = (int)Math.Ceiling(H * s);
            using (var g = Graphics.FromImage(bmp)) {
                using (var neb = Nebula(nw / 2, nh / 2))
                using (var glass = new Bitmap(nw, nh, PixelFormat.Format32bppArgb)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Twenty-eight rounded rectangles are filled from the outermost inward, each
                    // shifted 7 units down. The outer four use alpha 1 and the rest alpha 4, so
                    // the overlapping fills grow darker toward the card edge.
                    for (int i = M; i >= 1; i--) {
                        using (var p = Ui.Round(new RectangleF((M - i) * s, (M - i + 7) * s, (W + 2 * i) * s, (H + 2 * i - 6) * s), (R + i) * s))
                        using (var sh = new SolidBrush(Color.FromArgb(i > 24 ? 1 : 4, 0, 0, 0)))
                            g.FillPath(sh, p);
                    }
                    using (var gg = Graphics.FromImage(glass)) {
                        gg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        gg.DrawImage(neb, new Rectangle(0, 0, nw, nh));
                        gg.SmoothingMode = SmoothingMode.AntiAlias;
                        // A fixed seed keeps the speckle grain identical on every run.
                        var rnd = new Random(7);
                        for (int i = 0; i < 900; i++) {
                            float px = (float)rnd.NextDouble(), py = (float)rnd.NextDouble();
                            // bias is a Gaussian of the distance from the diagonal v = 0.92 -
                            // 0.75u, the same band the nebula uses. At px 0.4 the line sits at py
                            // 0.62, so a speck there is always kept, while one far from the band
                            // survives only 25% of the time.
                            float bias = (float)Math.Exp(-Math.Pow((py - (0.92f - 0.75f * px)) / 0.22f, 2));
                            if (rnd.NextDouble() > 0.25 + 0.75 * bias) continue;
                            if (Reserved(px * W, py * H)) continue;
                            // Speck radius is 0.35 to 0.85 units converted to pixels; positions
                            // are fractions of the glass bitmap, so px * nw is a pixel x.
                            float b = (0.35f + (float)rnd.NextDouble() * 0.5f) * s;
                            using (var sb = new SolidBrush(Color.FromArgb(25 + rnd.Next(90), 235, 230, 255)))
                                gg.FillEllipse(sb, px * nw - b, py * nh - b, 2 * b, 2 * b);
                        }
                    }
                    // The clamp texture is translated by the margin so the glass bitmap's corner
                    // lines up with the card's corner, and the rounded path trims it to the card
                    // shape before a faint white outline one scaled unit wide is drawn.
                    using (var tb = new TextureBrush(glass, System.Drawing.Drawing2D.WrapMode.Clamp))
                    using (var p = Ui.Round(new RectangleF(M * s, M * s, W * s, H * s), R * s)) {
                        tb.TranslateTransform(M * s, M * s);
                        g.FillPath(tb, p);
                        using (var pen = new Pen(Color.FromArgb(40, 255, 255, 255), s))
                            g.DrawPath(pen, p);
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Builds an opaque bitmap pixel by pixel from warped fractal noise: a dark blue base
        /// brightens slightly downward, tinted cloud and a bright core are added where the noise is
        /// dense along a diagonal band, and then the result is dimmed by two falloff factors.
        /// </summary>
        static Bitmap Nebula(int w, int h) {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var px = new int[w * h];
            float ar = (float)w / h;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) {
                    float u = (float)i / w, v = (float)j / h;
                    // Multiplying x by the aspect ratio keeps noise features round on a wide
                    // bitmap, with about 2.6 noise cells across the height.
                    float x = u * 2.6f * ar, y = v * 2.6f;
                    float n1 = Fbm(x, y, 4), n2 = Fbm(x + 5.2f, y + 1.3f, 4);
                    // Domain warp: the cloud is sampled at coordinates pushed by two other noise
                    // fields, which bends the cloud into swirls.
                    float cloud = Fbm(x + 1.8f * n1, y + 1.8f * n2, 5);
                    float hue = Fbm(x * 0.6f + 9.1f, y * 0.6f + 3.7f, 3);
                    float bias = (float)Math.Exp(-Math.Pow((v - (0.92f - 0.75f * u)) / 0.3f, 2));
                    // Smoothstep maps cloud values of 0.28 to 0.78 onto 0 to 1, and the band
                    // weight scales the result between 30% and 100%.
                    float nebula = Smooth(0.28f, 0.78f, cloud) * (0.3f + 0.7f * bias);
                    float r = 0.035f + 0.025f * v, g = 0.020f + 0.012f * v, b = 0.085f + 0.05f * v;
                    float blue, green, red;
                    // The two branches meet at hue 0.45: the first gives f = 1 there and the
                    // second f = 0, both yielding 0.45, 0.20 and 0.90, so the tint has no seam.
                    if (hue < 0.45f) { float f = Smooth(0.25f, 0.45f, hue); blue = Lerp(0.18f, 0.45f, f); green = Lerp(0.30f, 0.20f, f); red = Lerp(0.95f, 0.90f, f); }
                    else { float f = Smooth(0.45f, 0.7f, hue); blue = Lerp(0.45f, 0.90f, f); green = Lerp(0.20f, 0.24f, f); red = Lerp(0.90f, 0.62f, f); }
                    r += blue * nebula * 0.95f; g += green * nebula * 0.95f; b += red * nebula * 0.95f;
                    // Raising density to the 2.5 power limits the additive core to dense cloud: a
                    // density of 0.5 adds only about 0.074, while 1.0 adds 0.42.
                    float core = (float)Math.Pow(nebula, 2.5) * 0.42f;
                    r += core; g += core * 0.75f; b += core * 0.95f;
                    // vig is 0.55 at (0.5, 0.58) and rises toward 1 away from that point; for
                    // example, it reaches about 0.83 at a distance of 0.3.
                    float a = (u - 0.5f) / 0.3f, c = (v - 0.58f) / 0.3f;
                    float vig = 1f - 0.45f * (float)Math.Exp(-(a * a + c * c));
                    // gentle darkening toward the corners
                    float center = 1f - 0.55f * ((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                    // center is 1 in the middle and 0.45 at the corners, and bright is the product
                    // of both factors.
                    float bright = vig * center;
                    // The colour is packed as 0xAARRGGBB with opaque alpha; the unchecked cast is
                    // needed because 0xFF000000 exceeds int.MaxValue.
                    px[j * w + i] = unchecked((int)0xFF000000) | (C(r * bright) << 16) | (C(g * bright) << 8) | C(b * bright);
                }
            // At 32 bits per pixel each row is exactly w * 4 bytes, so the whole array can be
            // copied into the bitmap in one block.
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);
            return bmp;
        }
        /// <summary>
        /// Clamps to 0..1 and scales to a byte, so 1.2 gives 255 and 0.5 gives 127.
        /// </summary>
        static int C(float f) { return (int)(Math.Max(0, Math.Min(1, f)) * 255); }
        static float Lerp(float a, float b, float k) { return a + (b - a) * k; }
        /// <summary>
        /// Hermite smoothstep between a and b: Smooth(0.28, 0.78, 0.53) gives k = 0.5 and returns
        /// 0.5.
        /// </summary>
        static float Smooth(float a, float b, float x) { float k = Math.Max(0, Math.Min(1, (x - a) / (b - a))); return k * k * (3 - 2 * k); }
        /// <summary>
        /// Mixes lattice coordinates with multiplications (relying on integer wraparound) and
        /// xor-shifts, keeps the low 24 bits and divides by 2^24 - 1, giving a repeatable value
        /// from 0 to 1 per cell.
        /// </summary>
        static float Hash(int x, int y) { int n = x * 374761393 + y * 668265263; n = (n ^ (n >> 13)) * 1274126177; return (((n ^ (n >> 16)) & 0xFFFFFF) / 16777215f); }
        /// <summary>
        /// Value noise interpolates the hashes of the four surrounding lattice corners with
        /// smoothstep-eased fractions, so the output is continuous and stays between 0 and 1.
        /// </summary>
        static float Noise(float x, float y) {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
            return Lerp(Lerp(a, b, fx), Lerp(c, d, fx), fy);
        }
        /// <summary>
        /// Each octave halves the amplitude and scales the coordinates by 2.03 plus an offset;
        /// dividing by the summed amplitudes (0.9375 for four octaves) keeps the result in 0..1.
        /// </summary>
        static float Fbm(float x, float y, int oct) { float v = 0, a = 0.5f, n = 0; for (int i = 0; i < oct; i++) { v += a * Noise(x, y); n += a; x = x * 2.03f + 17.1f; y = y * 2.03f + 9.7f; a *= 0.5f; } return v / n; }
        // aurora glow behind the mascot (drawn before him)
        Bitmap BuildGlow() {
            // The bitmap side is 220 logical units in pixels, so Render's 220-unit draw under the
            // scale transform maps it close to 1:1.
            int n = (int)(220 * s);
            var bmp = new Bitmap(n, n, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath()) {
                path.AddEllipse(0, 0, n, n);
                using (var pb = new PathGradientBrush(path)) {
                    // The centre is semi-transparent violet fading to fully transparent at the
                    // rim. The blend reaches only 35% of the centre colour halfway in, so the glow
                    // falls off quickly.
                    pb.CenterColor = Color.FromArgb(120, 150, 100, 255);
                    pb.SurroundColors = new[] { Color.FromArgb(0, 120, 60, 255) };
                    var blend = new Blend(); blend.Factors = new[] { 0f, 0.35f, 1f }; blend.Positions = new[] { 0f, 0.5f, 1f }; pb.Blend = blend;
                    g.FillEllipse(pb, 0, 0, n, n);
                }
            }
            return bmp;
        }

        // ---------- motion ----------
        void Tick() {
            // While minimized nothing advances, t included, so the animation resumes where it
            // stopped.
            if (WindowState == FormWindowState.Minimized) return;
            // t grows by the nominal interval rather than measured time, so slow ticks slow the
            // animation instead of making it jump.
            t += timer.Interval / 1000f;
            // When the job stops while a busy page is showing, the page becomes error if Error is
            // set, otherwise done for install or udone for uninstall.
            if (!job.Busy && (page == "busy" || page == "ubusy"))
                page = job.Error != null ? "error" : (page == "busy" ? "done" : "udone");
            Present();
        }

        void Present() {
            using (var g = Graphics.FromImage(frame)) Render(g);
            // The frame is converted to a GDI bitmap with a transparent background and selected
            // into a memory DC that UpdateLayeredWindow can read.
            IntPtr dc = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(dc), hbmp = frame.GetHbitmap(Color.FromArgb(0)), prev = SelectObject(mem, hbmp);
            Size sz = new Size(frame.Width, frame.Height); Point src = Point.Empty, pos = new Point(Left, Top);
            // The blend uses source-over with constant alpha 255 and the per-pixel alpha format,
            // and flag 2 requests per-pixel alpha; passing the current Left and Top keeps the
            // window where it is.
            BLEND b = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
            UpdateLayeredWindow(Handle, dc, ref pos, ref sz, mem, ref src, 0, ref b, 2);
            // The previous object is reselected before the bitmap and DC are deleted, and the
            // screen DC is released.
            SelectObject(mem, prev); DeleteObject(hbmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, dc);
        }

        // ---------- rendering ----------
        void Render(Graphics g) {
            g.Clear(Color.Transparent);
            // SourceCopy writes the layer's pixels, alpha included, straight over the cleared
            // frame; blending is switched back on for everything drawn after it.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImageUnscaled(layer, 0, 0);
            g.CompositingMode = CompositingMode.SourceOver;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // The translation is prepended, so logical point (0,0) lands at pixel (M*s, M*s); all
            // drawing below uses card-local logical units, and HitTest reverses this mapping.
            g.ScaleTransform(s, s);
            g.TranslateTransform(M, M);
            // Clearing primary here lets the first Pill drawn this frame become the Enter target.
            hots.Clear();
            primary = null;

            DrawStars(g);
            DrawShootingStar(g);
            // The uninstall header appears for any page starting with "u", for "nothing", or
            // whenever the job is an uninstaller.
            bool unin = page.StartsWith("u") || page == "nothing" || job.Uninstaller;
            DrawText(g, unin ? "G I M M I C K   U N I N S T A L L" : "G I M M I C K   S E T U P", fHead, Ui.A(170, Soft), new RectangleF(22, 16, 300, 20), Near());
            WindowButton(g, new RectangleF(W - 46, 12, 30, 30), "close");
            WindowButton(g, new RectangleF(W - 80, 12, 30, 30), "min");
            if (job.Version.Length > 0)
                DrawText(g, "v" + job.Version, fTiny, Ui.A(120, Soft), new RectangleF(22, H - 30, 120, 18), Near());

            // mascot hero and the aurora glow behind him bob gently together
            float bob = (float)Math.Sin(t * 1.6f) * 3f;
            // The glow is centred at (360, 108) and the 100-unit logo at (360, 110). Both shift by
            // bob, which swings ±3 units with a period of about 3.9 seconds.
            float dg = 220;
            g.DrawImage(glow, new RectangleF(360 - dg / 2, 108 - dg / 2 + bob, dg, dg));
            if (logo != null) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, new RectangleF(360 - 50, 60 + bob, 100, 100));
            }

            // Each page draws its Pill before any Link or Check, so that button is the one Enter
            // activates.
            switch (page) {
                case "welcome":
                    Title(g, "Gimmick", "a Discord client with things Discord would never ship");
                    Pill(g, new RectangleF(255, 278, 210, 52), "Install", "install", false);
                    InstallPath(g, 358);
                    break;
                case "running":
                    Title(g, "Gimmick is still open", "Close Gimmick (check the tray too), then press Retry.");
                    Pill(g, new RectangleF(255, 278, 210, 52), "Retry", "retry", job.Uninstaller);
                    // Cancel closes the uninstaller but returns the installer to the welcome page.
                    Link(g, "Cancel", job.Uninstaller ? "close" : "back", 360, 360);
                    break;
                case "busy":
                    Title(g, "Installing Gimmick", null);
                    Progress(g, new RectangleF(130, 300, W - 260, 8));
                    break;
                case "ubusy":
                    Title(g, "Uninstalling Gimmick", null);
                    Progress(g, new RectangleF(130, 300, W - 260, 8));
                    break;
                case "done":
                    Title(g, "You're all set", "Gimmick is on your desktop and in the Start menu.");
                    Pill(g, new RectangleF(240, 272, 240, 52), "Launch Gimmick", "launch", false);
                    Check(g, "Open Gimmick when I close this", ref autoLaunch, 346);
                    Link(g, "Close", "finish", 360, 384);
                    break;
                case "uconfirm":
                    Title(g, "Uninstall Gimmick?", "This removes Gimmick from this PC. Sad to see him go.");
                    Pill(g, new RectangleF(255, 272, 210, 52), "Uninstall", "uninstall", true);
                    Check(g, "Also remove my settings", ref removeSettings, 346);
                    Link(g, "Cancel", "close", 360, 384);
                    break;
                case "udone":
                    Title(g, "Gimmick is gone", "He's been removed from this PC. Thanks for trying him out.");
                    Pill(g, new RectangleF(255, 278, 210, 52), "Close", "close", false);
                    break;
                case "nothing":
                    Title(g, "Nothing to uninstall", "Gimmick isn't installed in this folder.");
                    Pill(g, new RectangleF(255, 278, 210, 52), "Close", "close", false);
                    break;
                case "error":
                    Title(g, "That didn't work", null);
                    // The error message wraps within a 46-unit-high box and is cut with an
                    // ellipsis if longer.
                    DrawText(g, job.Error ?? "", fSmall, Soft, new RectangleF(110, 226, W - 220, 46), Center(), true);
                    if (job.Uninstaller) Pill(g, new RectangleF(255, 284, 210, 52), "Close", "close", false);
                    else { Pill(g, new RectangleF(255, 284, 210, 52), "Back", "back", false); Link(g, "Close", "close", 360, 366); }
                    break;
            }
        }

        void DrawStars(Graphics g) {
            // One brush and one pen are reused for all stars by changing their colour before each
            // draw.
            using (var sb = new SolidBrush(Color.White))
            using (var cross = new Pen(Color.White, 0.8f)) {
                foreach (var st in stars) {
                    float tw = 0.5f + 0.5f * (float)Math.Sin(t * st.Speed + st.Phase);
                    // With Base 0.8 and a mid twinkle of 0.5, alpha is 255 * 0.8 * 0.675 ≈ 137;
                    // twinkle never dims a star below 35% of its base.
                    int a = (int)(255 * st.Base * (0.35f + 0.65f * tw));
                    // Stars over 1.3 get two soft halo discs at 4.2 and 2.1 times their radius,
                    // drawn at one ninth and one quarter of the star's alpha.
                    if (st.R > 1.3f) {
                        sb.Color = Ui.A(a / 9, st.C);
                        float hr = st.R * 4.2f; g.FillEllipse(sb, st.X - hr, st.Y - hr, hr * 2, hr * 2);
                        sb.Color = Ui.A(a / 4, st.C);
                        hr = st.R * 2.1f; g.FillEllipse(sb, st.X - hr, st.Y - hr, hr * 2, hr * 2);
                    }
                    if (st.R > 1.7f) {
                        cross.Color = Ui.A(a / 2, st.C);
                        // Cross arms grow and shrink with the twinkle; a radius of 2.0 gives arms
                        // of 5.4 to 9 units.
                        float arm = st.R * 4.5f * (0.6f + 0.4f * tw);
                        g.DrawLine(cross, st.X - arm, st.Y, st.X + arm, st.Y);
                        g.DrawLine(cross, st.X, st.Y - arm, st.X, st.Y + arm);
                    }
                    sb.Color = Ui.A(a, st.C);
                    g.FillEllipse(sb, st.X - st.R, st.Y - st.R, st.R * 2, st.R * 2);
                }
            }
        }

        // shooting star: bright head with a gradient tail, clipped to the card
        void DrawShootingStar(Graphics g) {
            // A new streak begins the first frame t passes shootAt, starting at a random point
            // with x from 120 to 600 and y from 20 to 110.
            if (shootT < 0 && t > shootAt) {
                shootT = 0;
                sx = 120 + (float)rng.NextDouble() * 480;
                sy = 20 + (float)rng.NextDouble() * 90;
                // The heading is about 0.35 radians below horizontal, going either right or left,
                // with up to 0.15 radians of random jitter.
                double ang = (rng.Next(2) == 0 ? 0.35 : Math.PI - 0.35) + (rng.NextDouble() - 0.5) * 0.3;
                sdx = (float)Math.Cos(ang); sdy = (float)Math.Sin(ang);
            }
            if (shootT < 0) return;
            // The streak advances here in Render rather than in Tick, by one timer interval per
            // rendered frame.
            shootT += timer.Interval / 1000f;
            const float life = 0.9f;
            // After 0.9 seconds the streak ends and the next is scheduled 5 to 12 seconds later.
            if (shootT > life) { shootT = -1; shootAt = t + 5 + (float)rng.NextDouble() * 7; return; }
            float fade = (float)Math.Sin(Math.PI * shootT / life);
            // The head moves 520 units per second, about 468 units over its life, with the tail
            // trailing 110 units behind; fade is 0 at both ends and peaks mid-flight.
            float cx = sx + sdx * 520 * shootT, cy = sy + sdy * 520 * shootT;
            PointF tail = new PointF(cx - sdx * 110, cy - sdy * 110);
            var gs = g.Save();
            // The clip keeps the streak inside the rounded card so it never paints over the shadow
            // margin; Save and Restore put back the previous clip.
            using (var cp = Ui.Round(new RectangleF(0, 0, W, H), R))
                g.SetClip(cp);
            using (var lg = new LinearGradientBrush(tail, new PointF(cx, cy), Color.FromArgb(0, 200, 180, 255), Ui.A((int)(230f * fade), Color.White))) {
                using (var pen = new Pen(lg, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(pen, tail, new PointF(cx, cy));
            }
            using (var halo = new SolidBrush(Ui.A((int)(255f * fade), Color.White))) g.FillEllipse(halo, cx - 1.6f, cy - 1.6f, 3.2f, 3.2f);
            g.Restore(gs);
        }

        void Title(Graphics g, string title, string tag) {
            // Titles longer than 12 characters drop to 38 pixels: "Gimmick" keeps 46, while
            // "Gimmick is still open" uses 38.
            var f = title.Length > 12 ? new Font(fTitle.FontFamily, 38, GraphicsUnit.Pixel) : fTitle;
            var rect = new RectangleF(40, 164, W - 80, 60);
            using (var shadow = new SolidBrush(Color.FromArgb(120, 8, 4, 24)))
                g.DrawString(title, f, shadow, new RectangleF(rect.X, rect.Y + 2, rect.Width, rect.Height), Center());
            using (var bg = new LinearGradientBrush(rect, Color.White, Color.FromArgb(226, 214, 255), 90))
                g.DrawString(title, f, bg, rect, Center());
            // Only the temporary smaller font is disposed; the shared fTitle lives as long as the
            // window.
            if (!ReferenceEquals(f, fTitle)) f.Dispose();
            if (tag != null) DrawText(g, tag, fTag, Soft, new RectangleF(40, 226, W - 80, 26), Center(), true);
        }

        void DrawText(Graphics g, string text, Font f, Color c, RectangleF r, StringFormat sf, bool shadow = false) {
            // The optional shadow is a dark copy of the text drawn 1.2 units lower, beneath the
            // real text.
            if (shadow) using (var sb = new SolidBrush(Color.FromArgb(150, 6, 3, 20)))
                    g.DrawString(text, f, sb, new RectangleF(r.X, r.Y + 1.2f, r.Width, r.Height), sf);
            using (var b = new SolidBrush(c)) g.DrawString(text, f, b, r, sf);
        }

        /// <summary>
        /// Centred both ways, trimming with an ellipsis when the text does not fit.
        /// </summary>
        static StringFormat Center() { return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }; }
        /// <summary>
        /// Left-aligned on one line with no wrapping or clipping, so the text may run past its
        /// rectangle.
        /// </summary>
        static StringFormat Near() { return new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip }; }
        /// <summary>
        /// Path ellipsis trimming keeps both ends of a long folder path and cuts from the middle.
        /// </summary>
        static StringFormat PathFmt() { return new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisPath, FormatFlags = StringFormatFlags.NoWrap }; }

        void Pill(Graphics g, RectangleF r, string text, string id, bool danger) {
            // A Pill looks pressed only while the press started on it and the mouse is still over
            // it.
            bool hot = hover == id, press = pressed == id && hot;
            if (primary == null) primary = id;
            hots.Add(new KeyValuePair<RectangleF, string>(r, id));
            Color c1 = danger ? Rose : Violet, c2 = danger ? Color.FromArgb(255, 120, 90) : Pink;
            // glow (gentle pulse)
            float gp = 0.75f + 0.25f * (float)Math.Sin(t * 2.2f);
            // Sixteen expanding rings build the glow; at i = 1 with no hover and a full pulse the
            // alpha is 9 * 16/17 ≈ 8, falling to 0 at i = 16.
            for (int i = 16; i >= 1; i--)
                using (var p = Ui.Round(RectangleF.Inflate(r, i, i), r.Height / 2 + i))
                using (var b = new SolidBrush(Ui.A((int)((hot ? 15 : 9) * gp * (1 - i / 17f)), c1)))
                    g.FillPath(b, p);
            // Pressing shrinks the pill by one unit on every side.
            var rr = press ? RectangleF.Inflate(r, -1, -1) : r;
            using (var path = Ui.Round(rr, rr.Height / 2)) {
                using (var body = new LinearGradientBrush(rr, hot ? Lighten(c1) : c1, hot ? Lighten(c2) : c2, 0f))
                    g.FillPath(body, path);
                // The highlight band covers the upper half of the pill inset by 4 units, fading
                // from faint white to transparent downward.
                var band = new RectangleF(rr.X + 4, rr.Y + 2, rr.Width - 8, rr.Height / 2 - 2);
                using (var p2 = Ui.Round(band, band.Height / 2))
                using (var rim = new LinearGradientBrush(new RectangleF(band.X, band.Y - 1, band.Width, band.Height + 2), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillPath(rim, p2);
                using (var pen = new Pen(Color.FromArgb(70, 255, 255, 255), 1f)) g.DrawPath(pen, path);
                DrawText(g, text, fBtn, Color.White, new RectangleF(rr.X, rr.Y - 1, rr.Width, rr.Height), Center(), true);
            }
        }

        /// <summary>
        /// Adds 22 to each channel, capped at 255, and returns an opaque colour: Violet becomes
        /// (161, 114, 255).
        /// </summary>
        static Color Lighten(Color c) { return Color.FromArgb(Math.Min(255, c.R + 22), Math.Min(255, c.G + 22), Math.Min(255, c.B + 22)); }

        void Link(Graphics g, string text, string id, float cx, float cy) {
            var sz = g.MeasureString(text, fSmall);
            // The hit rectangle pads the measured text by 8 units on each side and is 26 units
            // tall, centred on (cx, cy).
            var r = new RectangleF(cx - sz.Width / 2 - 8, cy - 13, sz.Width + 16, 26);
            hots.Add(new KeyValuePair<RectangleF, string>(r, id));
            DrawText(g, text, fSmall, hover == id ? Color.White : Lilac, r, Center(), true);
            if (hover == id) using (var pen = new Pen(Ui.A(160, Color.White), 1f)) g.DrawLine(pen, cx - sz.Width / 2 + 4, cy + 9, cx + sz.Width / 2 - 4, cy + 9);
        }

        void InstallPath(Graphics g, float y) {
            // Typographic measuring leaves out GDI+ padding; the +2 on each width gives a little
            // slack.
            var sf = StringFormat.GenericTypographic;
            string pre = "Install to ";
            var w1 = g.MeasureString(pre, fSmall, 1000, sf).Width + 2;
            var tw0 = g.MeasureString(job.Dir, fSmall, 2000, sf).Width + 2;
            float maxW = 380f;
            // The path segment is at most 380 units wide; longer paths are trimmed by PathFmt.
            float tw = Math.Min(tw0, maxW);
            var ch = g.MeasureString("change", fSmall, 1000, sf).Width + 2;
            w1 += 4;
            // The row is prefix, path, a 12-unit gap and the link, centred on x = W/2. For
            // example, widths of 64 + 380 + 12 + 44 give a total of 500 and a start x of 110.
            float total = w1 + tw + 12 + ch;
            float x = W / 2f - total / 2;
            // segmented so the path can be trimmed with a path ellipsis and the link gets its own hit rect
            DrawText(g, pre, fSmall, Ui.A(190, Soft), new RectangleF(x, y - 10, w1 + 4, 20), Near(), true);
            DrawText(g, job.Dir, fSmall, Soft, new RectangleF(x + w1, y - 10, tw + 4, 20), PathFmt(), true);
            // The link's hit rectangle extends 4 units beyond the word on each side and is 24
            // units tall.
            var linkR = new RectangleF(x + w1 + tw + 12 - 4, y - 12, ch + 8, 24);
            hots.Add(new KeyValuePair<RectangleF, string>(linkR, "change"));
            bool hot = hover == "change";
            DrawText(g, "change", fSmall, hot ? Color.White : Lilac, new RectangleF(linkR.X + 4, y - 10, ch + 4, 20), Near(), true);
            using (var pen = new Pen(Ui.A(hot ? 220 : 120, Lilac), 1f)) g.DrawLine(pen, linkR.X + 4, y + 9, linkR.X + 4 + ch, y + 9);
        }

        /// <summary>
        /// The ref flag is only read for drawing; Act toggles the field itself.
        /// </summary>
        void Check(Graphics g, string text, ref bool on, float cy) {
            var sf = StringFormat.GenericTypographic;
            float tw = g.MeasureString(text, fSmall, 1000, sf).Width;
            // Width is the 18-unit box plus a 10-unit gap plus the text, centred on x = W/2.
            float width = 28 + tw, x0 = W / 2f - width / 2;
            var box = new RectangleF(x0, cy - 9, 18, 18);
            var zone = new RectangleF(x0 - 6, cy - 14, width + 12, 28);
            // Every checkbox uses the id "check", and Act picks which flag to toggle by the
            // current page.
            string id = "check";
            hots.Add(new KeyValuePair<RectangleF, string>(zone, id));
            bool hot = hover == id;
            using (var p = Ui.Round(box, 5f)) {
                if (on) using (var b = new LinearGradientBrush(box, Violet, Pink, 45f)) g.FillPath(b, p);
                else using (var b = new SolidBrush(Color.FromArgb(hot ? 50 : 30, 255, 255, 255))) g.FillPath(b, p);
                using (var pen = new Pen(Ui.A(on ? 90 : (hot ? 200 : 140), Color.White), 1.2f)) g.DrawPath(pen, p);
            }
            if (on) using (var pen = new Pen(Color.White, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(box.X + 4.5f, box.Y + 9.5f), new PointF(box.X + 7.8f, box.Y + 12.8f), new PointF(box.X + 13.8f, box.Y + 5.5f) });
            DrawText(g, text, fSmall, hot ? Color.White : Soft, new RectangleF(x0 + 28, cy - 10, tw + 8, 20), Near(), true);
        }

        void Progress(Graphics g, RectangleF r) {
            // Interlocked.Read reads the 64-bit counter atomically.
            long done = Interlocked.Read(ref job.DoneBytes);
            // Flooring total at 1 prevents division by zero before the size is known.
            long total = Math.Max(1, job.Total);
            // actual measured progress only (never a fake fill)
            float pct = Math.Max(0f, Math.Min(1f, (float)done / total));

            DrawText(g, job.Step, fSmall, Soft, new RectangleF(r.X, r.Y - 28, r.Width - 60, 20), Near(), true);
            var fmt = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            DrawText(g, ((int)(pct * 100)) + "%", fBtn, Color.White, new RectangleF(r.Right - 80, r.Y - 29, 80, 22), fmt, true);

            if (page == "busy") {
                // Shifting by 20 converts bytes to mebibytes: 157,286,400 bytes shows as 150 MB.
                long mb = done >> 20;
                string sub = mb.ToString("N0") + " MB of " + (total >> 20).ToString("N0") + " MB";
                DrawText(g, sub, fTiny, Ui.A(170, Soft), new RectangleF(r.X, r.Bottom + 10, r.Width, 18), Center(), true);
            }

            using (var p = Ui.Round(r, r.Height / 2)) using (var track = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) g.FillPath(track, p);
            // At zero progress only the track is drawn.
            if (pct <= 0f) return;
            // The fill is at least as wide as the bar is tall, so a tiny percentage shows as a
            // round dot.
            var fill = new RectangleF(r.X, r.Y, Math.Max(r.Height, r.Width * pct), r.Height);
            {
                for (int k = 6; k >= 1; k--)
                    using (var p = Ui.Round(RectangleF.Inflate(fill, k, k), fill.Height / 2 + k))
                    using (var glow = new SolidBrush(Ui.A((int)(14 * (1 - k / 7f)), Pink))) g.FillPath(glow, p);
            }
            using (var p = Ui.Round(fill, fill.Height / 2)) {
                using (var b = new LinearGradientBrush(new RectangleF(r.X - 1, r.Y, r.Width + 2, r.Height), Violet, Pink, 0f)) g.FillPath(b, p);
                // shine sweep across the filled part, driven by time rather than percent
                float bw = 90f, bx = fill.X - bw + (t * 260f) % (fill.Width + bw * 2f);
                var gs = g.Save();
                g.SetClip(p);
                // A three-stop gradient, transparent to white at alpha 150 and back, forms the
                // soft band, clipped to the filled pill.
                using (var sw = new LinearGradientBrush(new RectangleF(bx, r.Y, bw, r.Height), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                { sw.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(150, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new[] { 0f, 0.5f, 1f } }; g.FillRectangle(sw, bx, r.Y, bw, r.Height); }
                g.Restore(gs);
            }
        }

        void WindowButton(Graphics g, RectangleF r, string id) {
            // While busy, the close button is drawn dimmed and left out of hots, so it can be
            // neither hovered nor clicked.
            bool blocked = job.Busy && id == "close";
            if (!blocked) hots.Add(new KeyValuePair<RectangleF, string>(r, id));
            bool hot = hover == id && !blocked;
            if (hot) using (var b = new SolidBrush(id == "close" ? Color.FromArgb(200, 229, 72, 96) : Color.FromArgb(40, 255, 255, 255))) g.FillEllipse(b, r);
            var c = Ui.A(blocked ? 70 : (hot ? 255 : 200), Color.White);
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, d = 5f;
            using (var pen = new Pen(c, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                if (id == "close") { g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d); g.DrawLine(pen, cx + d, cy - d, cx - d, cy + d); }
                else g.DrawLine(pen, cx - d, cy, cx + d, cy);
            }
        }

        // ---------- input ----------
        string HitTest(Point p) {
            // Reverses Render's transform by dividing pixels by s and subtracting the margin.
            float x = p.X / s - M, y = p.Y / s - M;
            // Scanning from the end lets the rectangle drawn last win where two overlap.
            for (int i = hots.Count - 1; i >= 0; i--)
                if (hots[i].Key.Contains(x, y)) return hots[i].Value;
            return null;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            hover = HitTest(e.Location);
            Cursor = hover != null ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = null; }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressed = HitTest(e.Location);
            // A press on empty space releases capture and sends WM_NCLBUTTONDOWN with HTCAPTION,
            // so Windows drags the frameless window as if by its title bar.
            if (pressed == null) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            var id = HitTest(e.Location);
            // An action fires only if the button is released over the same id it was pressed on.
            if (id != null && id == pressed) Act(id);
            pressed = null;
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Enter triggers the last frame's primary Pill, and Escape closes unless the job is
            // busy.
            if (e.KeyCode == Keys.Return && primary != null) Act(primary);
            else if (e.KeyCode == Keys.Escape && !job.Busy) Close();
        }

        void Act(string id) {
            switch (id) {
                case "close": if (!job.Busy) Close(); break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "check": if (page == "done") autoLaunch = !autoLaunch; else removeSettings = !removeSettings; break;
                case "back": page = "welcome"; break;
                case "change": PickFolder(); break;
                case "install": case "uninstall": case "retry":
                    // If Gimmick is running, the page switches to "running" and the job is not
                    // started; Retry there repeats this check.
                    if (job.GimmickRunning()) { page = "running"; return; }
                    job.Start(removeSettings); page = job.Uninstaller ? "ubusy" : "busy"; break;
                // Launch catches its own errors, so the window closes even if starting Gimmick
                // fails.
                case "launch": Launch(); Close(); break;
                case "finish": if (autoLaunch) Launch(); Close(); break;
            }
        }
        /// <summary>
        /// Any exception from job.Launch is shown in a message box instead of propagating.
        /// </summary>
        void Launch() { try { job.Launch(); } catch (Exception ex) { MessageBox.Show(this, "Couldn't start Gimmick: " + ex.Message, "Gimmick Setup"); } }
        void PickFolder() {
            // The dialog opens at the parent of the current target folder.
            using (var fb = new FolderBrowserDialog { Description = "Pick where Gimmick goes. A \"Gimmick\" folder is made inside it.", SelectedPath = Path.GetDirectoryName(job.Dir) }) {
                if (fb.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(fb.SelectedPath)) return;
                string chosen = fb.SelectedPath;
                // A "Gimmick" folder is appended unless the chosen folder already has that name:
                // C:\Apps becomes C:\Apps\Gimmick, while C:\Apps\gimmick\ is kept as chosen.
                if (!string.Equals(Path.GetFileName(chosen.TrimEnd('\\')), "Gimmick", StringComparison.OrdinalIgnoreCase)) chosen = Path.Combine(chosen, "Gimmick");
                job.ChosenTarget = chosen;
            }
        }

        /// <summary>
        /// Renders each page of the current mode offscreen and saves it as a PNG flattened onto an
        /// opaque backdrop. It sets job fields directly so the busy pages show a progress state.
        /// </summary>
        public static void Screenshots(Job job, string png) {
            using (var win = new SetupWindow(job)) {
                string[] pages = job.Uninstaller ? new[] { "uconfirm", "ubusy", "udone" } : new[] { "welcome", "busy", "done", "running" };
                for (int i = 0; i < pages.Length; i++) {
                    // Each page gets its own fixed animation time, so repeated runs give the same
                    // images.
                    win.page = pages[i]; win.t = 2.1f + i;
                    // Busy pages set Total from TotalBytes (at least 1), DoneBytes to 62% of that
                    // and Busy to true, so the bar, the byte counts and the dimmed close button
                    // all appear.
                    if (pages[i].EndsWith("busy")) { job.Total = Math.Max(1, job.TotalBytes); job.DoneBytes = job.Total * 62 / 100; job.Step = "Unpacking his brain (AI models)…"; job.Busy = true; } else job.Busy = false;
                    using (var g = Graphics.FromImage(win.frame)) win.Render(g);
                    using (var flat = new Bitmap(win.frame.Width, win.frame.Height))
                    using (var fg = Graphics.FromImage(flat)) {
                        fg.Clear(Color.FromArgb(58, 63, 75)); // solid neutral backdrop so the baked shadow shows
                        fg.DrawImageUnscaled(win.frame, 0, 0);
                        // The first page uses the given path; the others add the page name, so
                        // shot.png also yields shot-busy.png, shot-done.png and so on.
                        string path = i == 0 ? png : Path.Combine(Path.GetDirectoryName(png), Path.GetFileNameWithoutExtension(png) + "-" + pages[i] + ".png");
                        flat.Save(path, ImageFormat.Png);
                        Console.WriteLine("wrote " + path);
                    }
                }
                // Busy is reset so the job is not left flagged as busy after the last busy page.
                job.Busy = false;
            }
        }

        // ---------- native interop ----------
        [StructLayout(LayoutKind.Sequential)]
        struct BLEND { public byte Op, Flags, Alpha, Format; }
        /// <summary>
        /// A star's position and radius in logical card units, its base brightness, twinkle speed
        /// and phase in radians, and its tint.
        /// </summary>
        struct Star { public float X, Y, R, Base, Speed, Phase; public Color C; }
        /// <summary>
        /// Replaces the layered window's contents with the memory DC's bitmap, using its per-pixel
        /// alpha, at the given position and size.
        /// </summary>
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLEND pblend, int dwFlags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        /// <summary>
        /// Used only to post the caption-drag message from OnMouseDown.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
    }
}
