/*
 * Renders a two-part heads-up display onto a double-buffered WinForms control: a stats panel in
 * the top-right corner and a three-arc needs wheel near the bottom-right. Values reach the control
 * in two ways. UpdateFromPayload parses a pipe-delimited text message. TryUpdateFromGameProcess
 * opens another process read-only and pulls health, armour, money and the current weapon from
 * fixed addresses. Both paths write the same private fields and call Invalidate, and OnPaint draws
 * from those fields, so the last successful update wins. The needs values (food, drink, sleep) are
 * only ever set by the payload path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreTo {
    /// <summary>
    /// The fields below are the single source of truth for painting; updaters clamp values into the
    /// ranges the layout expects before storing them, so the drawing code never re-validates them
    /// except for the needs arcs.
    /// </summary>
    internal sealed class PcMobileHudCanvas : Control {
        /// <summary>
        /// Access rights combined with a bitwise OR in the OpenProcess call, giving query and read
        /// access only; the handle never requests write access.
        /// </summary>
        private const int ProcessQueryInformation = 0x0400;
        private const int ProcessVmRead = 0x0010;
        /// <summary>
        /// Reference base that the absolute address constants below assume; RebaseGameAddress
        /// shifts them by the difference between this and the actual module base.
        /// </summary>
        private const long GtaDefaultBase = 0x00400000L;
        private const long PlayerPedPtr = 0x00B6F5F0L;
        private const long PlayerMoney = 0x00B7CE50L;
        /// <summary>
        /// Offsets from here to CurrentWeaponSlot are relative to the address held in the player
        /// pointer, not to the module base.
        /// </summary>
        private const long PedHealth = 0x540L;
        private const long PedArmour = 0x548L;
        private const long PedWeapons = 0x5A0L;
        /// <summary>
        /// Size of one weapon record; slot n starts at PedWeapons + n * WeaponStride inside the
        /// player structure.
        /// </summary>
        private const long WeaponStride = 0x1CL;
        private const long WeaponIdOffset = 0x0L;
        private const long WeaponAmmoInClip = 0x8L;
        private const long WeaponTotalAmmo = 0xCL;
        private const long CurrentWeaponSlot = 0x718L;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr processHandle, IntPtr baseAddress, byte[] buffer, int size, out IntPtr bytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Defaults shown until the first successful update; food, drink and sleep start full and
        /// change only through UpdateFromPayload.
        /// </summary>
        private int health = 100;
        private int armour = 0;
        private int food = 100;
        private int drink = 100;
        private int sleep = 100;
        private int ammo = 0;
        private int reserveAmmo = 0;
        private long money = 0;
        private string weaponLabel = "MAOS";
        private int weaponId = 0;

        /// <summary>
        /// The user-paint and double-buffer styles let OnPaint redraw the whole surface on each
        /// invalidate or resize without flicker; the background colour matches the colour OnPaint
        /// clears to.
        /// </summary>
        public PcMobileHudCanvas() {
            BackColor = Color.FromArgb(1, 1, 1);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public bool UpdateFromPayload(string payload) {
            if (string.IsNullOrWhiteSpace(payload)) return false;
            // Trim only removes outer whitespace; inner fields are not trimmed, so " 80" parses
            // through ParseInt's Integer style (which allows surrounding whitespace) but a label
            // keeps its spaces until CleanLabel trims it.
            string[] parts = payload.Trim().Split('|');
            if (parts.Length < 2 || parts[0] != "@EMERALD_HUD") return false;

            // Example: "@EMERALD_HUD|1500|x" sets health to 999 (clamped) and armour to 0
            // (unparseable), and leaves every other field as it was.
            if (parts.Length > 1) health = Clamp(ParseInt(parts[1]), 0, 999);
            if (parts.Length > 2) armour = Clamp(ParseInt(parts[2]), 0, 999);
            if (parts.Length > 3) weaponLabel = CleanLabel(parts[3]);
            if (parts.Length > 4) ammo = Clamp(ParseInt(parts[4]), 0, 9999);
            if (parts.Length > 5) reserveAmmo = Clamp(ParseInt(parts[5]), 0, 99999);
            // Money has only a lower bound; a negative value becomes 0.
            if (parts.Length > 6) money = Math.Max(0, ParseLong(parts[6]));
            if (parts.Length > 7) food = Clamp(ParseInt(parts[7]), 0, 100);
            if (parts.Length > 8) drink = Clamp(ParseInt(parts[8]), 0, 100);
            if (parts.Length > 9) sleep = Clamp(ParseInt(parts[9]), 0, 100);
            // The id range 0..46 matches the ids WeaponNameFromId and WeaponCategory handle; the
            // label from part 3 is stored independently and is not derived from this id.
            if (parts.Length > 10) weaponId = Clamp(ParseInt(parts[10]), 0, 46);

            // The payload path invalidates unconditionally, even when nothing changed, unlike the
            // memory path.
            Invalidate();
            return true;
        }

        /// <summary>
        /// Reads the player values from the given process's memory and copies any plausible ones
        /// into the fields. It returns true if at least one of health, armour, money or weapon
        /// could be read, even when a read value was then rejected as NaN, infinite or out of
        /// range. Any exception yields false, and the process handle is closed on every path after
        /// OpenProcess succeeds.
        /// </summary>
        public bool TryUpdateFromGameProcess(Process gta) {
            if (gta == null || gta.HasExited) return false;
            IntPtr handle = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, gta.Id);
            if (handle == IntPtr.Zero) return false;
            try {
                // Falls back to the default base when the main module is unavailable or querying
                // it throws; in that case RebaseGameAddress leaves addresses unchanged.
                long gtaBase = GtaDefaultBase;
                try {
                    if (gta.MainModule != null && gta.MainModule.BaseAddress != IntPtr.Zero) gtaBase = gta.MainModule.BaseAddress.ToInt64();
                } catch {
                    gtaBase = GtaDefaultBase;
                }

                uint playerPedPointer;
                // Without a player pointer none of the player-relative reads make sense, so the
                // whole update is abandoned here.
                if (!TryReadGtaPointer(handle, gtaBase, PlayerPedPtr, out playerPedPointer)) return false;

                float nextHealth;
                float nextArmour;
                // The player pointer is a 32-bit value widened to long before the offset is added,
                // so the sum cannot wrap.
                bool hasHealth = TryReadFloat(handle, playerPedPointer + PedHealth, out nextHealth);
                bool hasArmour = TryReadFloat(handle, playerPedPointer + PedArmour, out nextArmour);

                int moneyValue;
                // Money is read from a module-relative absolute address, not through the player
                // pointer.
                bool hasMoney = TryReadGtaInt32(handle, gtaBase, PlayerMoney, out moneyValue);

                byte slot;
                bool hasSlot = TryReadByte(handle, playerPedPointer + CurrentWeaponSlot, out slot);
                int nextWeaponId = 0;
                int nextAmmoInClip = 0;
                int nextTotalAmmo = 0;
                bool hasWeapon = false;
                // Slot values 0..12 are accepted; any other byte leaves hasWeapon false, so the
                // weapon fields keep their old values.
                if (hasSlot && slot < 13) {
                    // Example: slot 2 gives playerPedPointer + 0x5A0 + 2 * 0x1C = playerPedPointer
                    // + 0x5D8, and the ammo fields sit at +0x8 and +0xC from there.
                    long weaponAddress = playerPedPointer + PedWeapons + (slot * WeaponStride);
                    // The three reads short-circuit, so hasWeapon is true only if id, clip and
                    // total were all read.
                    hasWeapon = TryReadInt32(handle, weaponAddress, out nextWeaponId)
                        && TryReadInt32(handle, weaponAddress + WeaponAmmoInClip, out nextAmmoInClip)
                        && TryReadInt32(handle, weaponAddress + WeaponTotalAmmo, out nextTotalAmmo);
                }

                // Each field is assigned only when it differs, so a poll that finds identical
                // values triggers no repaint.
                bool changed = false;
                if (hasHealth && !float.IsNaN(nextHealth) && !float.IsInfinity(nextHealth)) {
                    // Rounded to the nearest integer with Math.Round's default banker's rounding,
                    // so 99.5 becomes 100 and 100.5 becomes 100.
                    int readHealth = Clamp((int)Math.Round(nextHealth), 0, 999);
                    if (health != readHealth) { health = readHealth; changed = true; }
                }

                if (hasArmour && !float.IsNaN(nextArmour) && !float.IsInfinity(nextArmour)) {
                    int readArmour = Clamp((int)Math.Round(nextArmour), 0, 999);
                    if (armour != readArmour) { armour = readArmour; changed = true; }
                }

                // Values at or beyond plus or minus one billion are treated as a bad read and
                // skipped; values in range but negative are shown as 0.
                if (hasMoney && moneyValue > -1000000000 && moneyValue < 1000000000) {
                    long readMoney = Math.Max(0, moneyValue);
                    if (money != readMoney) { money = readMoney; changed = true; }
                }

                if (hasWeapon && nextWeaponId >= 0 && nextWeaponId <= 46) {
                    int readAmmo = Clamp(nextAmmoInClip, 0, 9999);
                    // Reserve is the total minus what is in the clip: total 50 with 17 in the clip
                    // gives 17 / 33. A total smaller than the clip gives 0 rather than a negative
                    // number.
                    int readReserve = Clamp(Math.Max(0, nextTotalAmmo - nextAmmoInClip), 0, 99999);
                    // In this path the label always comes from the id table, overwriting any label
                    // a payload set earlier.
                    string label = WeaponNameFromId(nextWeaponId);
                    if (weaponId != nextWeaponId) { weaponId = nextWeaponId; changed = true; }
                    if (ammo != readAmmo) { ammo = readAmmo; changed = true; }
                    if (reserveAmmo != readReserve) { reserveAmmo = readReserve; changed = true; }
                    if (!string.Equals(weaponLabel, label, StringComparison.Ordinal)) { weaponLabel = label; changed = true; }
                }

                if (changed) Invalidate();
                return hasHealth || hasArmour || hasMoney || hasWeapon;
            } catch {
                return false;
            } finally {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Clears with the same near-black as BackColor before deciding whether to draw, so a
        /// too-small control shows an empty surface rather than stale content.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics graphics = e.Graphics;
            graphics.Clear(Color.FromArgb(1, 1, 1));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Below 500 by 360 pixels only the cleared background is shown; the fixed layout
            // offsets assume at least this much room.
            if (Width < 500 || Height < 360) return;
            DrawStatusPanel(graphics);
            DrawNeedsWheel(graphics);
        }

        private void DrawStatusPanel(Graphics graphics) {
            // Scale follows the control width but is bounded: width 1380 gives 1.0, raised to
            // 1.06; width 1600 gives about 1.16; width 2000 gives about 1.45, capped at 1.34.
            float scale = Math.Max(1.06f, Math.Min(1.34f, Width / 1380f));
            float panelWidth = 342f * scale;
            float panelHeight = 108f * scale;
            // Anchored to the right edge, so the panel stays in the top-right corner as the width
            // changes; at scale 1.06 it is about 363 by 114 pixels.
            RectangleF panel = new RectangleF(Width - panelWidth - (22f * scale), 12f * scale, panelWidth, panelHeight);
            DrawRounded(graphics, panel, 22f * scale, Color.FromArgb(248, 4, 22, 12), Color.FromArgb(210, 42, 230, 100), 2.5f * scale);

            // The four pill rectangles are offsets inside the panel; the text and symbol
            // rectangles below are offsets inside these pills, so moving a pill moves its contents
            // with it.
            RectangleF healthPill = new RectangleF(panel.X + (13f * scale), panel.Y + (10f * scale), 96f * scale, 42f * scale);
            RectangleF armourPill = new RectangleF(panel.X + (13f * scale), panel.Y + (57f * scale), 96f * scale, 38f * scale);
            RectangleF weaponPill = new RectangleF(panel.X + (118f * scale), panel.Y + (9f * scale), 208f * scale, 52f * scale);
            RectangleF moneyPill = new RectangleF(panel.X + (118f * scale), panel.Y + (67f * scale), 208f * scale, 31f * scale);

            DrawRounded(graphics, healthPill, 15f * scale, Color.FromArgb(252, 16, 57, 37), Color.FromArgb(220, 40, 245, 95), 1.8f * scale);
            DrawRounded(graphics, armourPill, 13f * scale, Color.FromArgb(252, 27, 38, 63), Color.FromArgb(185, 170, 210, 255), 1.4f * scale);
            DrawRounded(graphics, weaponPill, 17f * scale, Color.FromArgb(252, 6, 31, 15), Color.FromArgb(220, 40, 245, 95), 1.8f * scale);
            DrawRounded(graphics, moneyPill, 12f * scale, Color.FromArgb(244, 28, 42, 17), Color.FromArgb(220, 169, 214, 69), 1.7f * scale);

            DrawText(graphics, "VIDA", new RectangleF(healthPill.X + (35f * scale), healthPill.Y + (2f * scale), healthPill.Width - (40f * scale), 14f * scale), 8.2f * scale, FontStyle.Bold, Color.FromArgb(177, 255, 191), ContentAlignment.MiddleCenter);
            DrawText(graphics, "\u2665", new RectangleF(healthPill.X + (9f * scale), healthPill.Y + (13f * scale), 27f * scale, 23f * scale), 17.5f * scale, FontStyle.Bold, Color.FromArgb(236, 72, 72), ContentAlignment.MiddleCenter);
            DrawText(graphics, health.ToString(CultureInfo.InvariantCulture), new RectangleF(healthPill.X + (34f * scale), healthPill.Y + (17f * scale), healthPill.Width - (40f * scale), 22f * scale), 15.4f * scale, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter);

            DrawText(graphics, "COLETE", new RectangleF(armourPill.X + (33f * scale), armourPill.Y + (1f * scale), armourPill.Width - (38f * scale), 13f * scale), 7.1f * scale, FontStyle.Bold, Color.FromArgb(212, 224, 255), ContentAlignment.MiddleCenter);
            DrawText(graphics, "\u2B1F", new RectangleF(armourPill.X + (10f * scale), armourPill.Y + (11f * scale), 25f * scale, 22f * scale), 15f * scale, FontStyle.Bold, Color.FromArgb(184, 197, 235), ContentAlignment.MiddleCenter);
            DrawText(graphics, armour.ToString(CultureInfo.InvariantCulture), new RectangleF(armourPill.X + (36f * scale), armourPill.Y + (14f * scale), armourPill.Width - (43f * scale), 20f * scale), 13.4f * scale, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter);

            DrawText(graphics, "ARMA", new RectangleF(weaponPill.X + (132f * scale), weaponPill.Y + (6f * scale), weaponPill.Width - (141f * scale), 15f * scale), 8.4f * scale, FontStyle.Bold, Color.FromArgb(177, 255, 191), ContentAlignment.MiddleCenter);
            // The symbol is chosen from weaponId, while the text next to it is weaponLabel; after
            // a payload update the two can disagree because they come from separate fields.
            DrawWeaponSymbol(graphics, new RectangleF(weaponPill.X + (12f * scale), weaponPill.Y + (11f * scale), 61f * scale, 34f * scale), scale, weaponId);
            DrawText(graphics, weaponLabel, new RectangleF(weaponPill.X + (80f * scale), weaponPill.Y + (18f * scale), 73f * scale, 22f * scale), 7.8f * scale, FontStyle.Bold, Color.FromArgb(236, 246, 239), ContentAlignment.MiddleLeft);
            // Uses default int-to-string conversion here, unlike the invariant-culture formatting
            // used for health and armour.
            DrawText(graphics, ammo + " / " + reserveAmmo, new RectangleF(weaponPill.X + (140f * scale), weaponPill.Y + (24f * scale), weaponPill.Width - (150f * scale), 20f * scale), 13f * scale, FontStyle.Regular, Color.FromArgb(235, 241, 238), ContentAlignment.MiddleCenter);

            // Formats money with pt-BR group separators, e.g. 1234567 becomes "$ 1.234.567"
            // whatever the current culture is.
            DrawText(graphics, "$ " + money.ToString("N0", new CultureInfo("pt-BR")), new RectangleF(moneyPill.X + (12f * scale), moneyPill.Y + (1f * scale), moneyPill.Width - (24f * scale), moneyPill.Height - (1f * scale)), 13f * scale, FontStyle.Regular, Color.White, ContentAlignment.MiddleCenter);
        }

        private void DrawNeedsWheel(Graphics graphics) {
            // Uses its own scale bounds, 1.02 to 1.24 with width / 1460, independent of the status
            // panel's scale.
            float scale = Math.Max(1.02f, Math.Min(1.24f, Width / 1460f));
            float size = 102f * scale;
            // The wheel box is anchored to the bottom-right corner, 100 and 42 scaled pixels in
            // from the right and bottom edges.
            RectangleF wheel = new RectangleF(Width - size - (100f * scale), Height - size - (42f * scale), size, size);
            PointF center = new PointF(wheel.X + wheel.Width / 2f, wheel.Y + wheel.Height / 2f);
            float radius = 15.5f * scale;

            // Drop shadow: slightly larger than the wheel and shifted down, since it extends 4 px
            // above and 10 px below the wheel (scaled).
            using (SolidBrush blackSoft = new SolidBrush(Color.FromArgb(95, 0, 0, 0))) {
                graphics.FillEllipse(blackSoft, wheel.X - 7f * scale, wheel.Y - 4f * scale, wheel.Width + 14f * scale, wheel.Height + 14f * scale);
            }

            // Full-length black tracks are drawn first with the same start angles, sweeps and
            // width as the coloured arcs, so each coloured arc fills part of its own track. Angles
            // are in degrees, clockwise from the positive x axis, as GDI+ DrawArc uses.
            using (Pen black = new Pen(Color.FromArgb(238, 0, 0, 0), radius)) {
                black.StartCap = LineCap.Round;
                black.EndCap = LineCap.Round;
                graphics.DrawArc(black, wheel, -210, 105);
                graphics.DrawArc(black, wheel, -88, 105);
                graphics.DrawArc(black, wheel, 34, 105);
            }

            // Order matters: these overwrite the black tracks, and the centre disc and bubbles
            // drawn afterwards sit on top of the arc ends.
            DrawNeedArc(graphics, wheel, -210, 105, food, Color.FromArgb(255, 111, 0), radius);
            DrawNeedArc(graphics, wheel, -88, 105, drink, Color.FromArgb(36, 228, 222), radius);
            DrawNeedArc(graphics, wheel, 34, 105, sleep, Color.FromArgb(43, 245, 104), radius);
            DrawCircle(graphics, center, 27.5f * scale, Color.FromArgb(252, 2, 6, 4), Color.FromArgb(72, 255, 255, 255), 1f * scale);
            DrawText(graphics, "EMD", new RectangleF(center.X - 25f * scale, center.Y - 11f * scale, 50f * scale, 22f * scale), 7.4f * scale, FontStyle.Bold, Color.FromArgb(220, 246, 226), ContentAlignment.MiddleCenter);

            // The bubble kind strings select the icon in DrawNeedBubble; "sleep" gets the text
            // icon only because it matches neither other kind.
            DrawNeedBubble(graphics, new PointF(wheel.X + 13f * scale, wheel.Bottom - 16f * scale), "food", Color.FromArgb(255, 111, 0), scale);
            DrawNeedBubble(graphics, new PointF(wheel.Right - 14f * scale, wheel.Bottom - 16f * scale), "water", Color.FromArgb(36, 228, 222), scale);
            DrawNeedBubble(graphics, new PointF(center.X, wheel.Y + 13f * scale), "sleep", Color.FromArgb(43, 245, 104), scale);
        }

        /// <summary>
        /// Draws the fraction of the sweep given by value out of 100, so food 50 on a 105-degree
        /// track draws 52.5 degrees from the same start. The value is clamped again here, so an
        /// out-of-range value cannot overrun its track.
        /// </summary>
        private static void DrawNeedArc(Graphics graphics, RectangleF wheel, float start, float sweep, int value, Color color, float width) {
            using (Pen pen = new Pen(color, width)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                graphics.DrawArc(pen, wheel, start, sweep * Clamp(value, 0, 100) / 100f);
            }
        }

        /// <summary>
        /// The fill reuses the need's colour at alpha 244 under a thick black ring; the kind match
        /// is case-insensitive, and any unrecognised kind falls to the "Zz" text.
        /// </summary>
        private static void DrawNeedBubble(Graphics graphics, PointF center, string kind, Color color, float scale) {
            DrawCircle(graphics, center, 15.5f * scale, Color.FromArgb(244, color), Color.FromArgb(235, 0, 0, 0), 3f * scale);
            if (string.Equals(kind, "food", StringComparison.OrdinalIgnoreCase)) {
                DrawFoodIcon(graphics, center, scale);
            } else if (string.Equals(kind, "water", StringComparison.OrdinalIgnoreCase)) {
                DrawWaterIcon(graphics, center, scale);
            } else {
                DrawText(graphics, "Zz", new RectangleF(center.X - 15f * scale, center.Y - 13f * scale, 30f * scale, 25f * scale), 8.8f * scale, FontStyle.Bold, Color.FromArgb(5, 10, 8), ContentAlignment.MiddleCenter);
            }
        }

        /// <summary>
        /// Strokes are positioned relative to the bubble centre: three short tines and a handle on
        /// the left, and a vertical line on the right with a half-ellipse arc beside it.
        /// </summary>
        private static void DrawFoodIcon(Graphics graphics, PointF center, float scale) {
            using (Pen pen = new Pen(Color.FromArgb(5, 10, 8), 2.2f * scale)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                float x = center.X;
                float y = center.Y;
                graphics.DrawLine(pen, x - 6f * scale, y - 8f * scale, x - 6f * scale, y + 7f * scale);
                graphics.DrawLine(pen, x - 10f * scale, y - 8f * scale, x - 10f * scale, y - 2f * scale);
                graphics.DrawLine(pen, x - 2f * scale, y - 8f * scale, x - 2f * scale, y - 2f * scale);
                graphics.DrawLine(pen, x + 6f * scale, y - 7f * scale, x + 6f * scale, y + 8f * scale);
                graphics.DrawArc(pen, x + 2f * scale, y - 8f * scale, 9f * scale, 10f * scale, 90, 180);
            }
        }

        /// <summary>
        /// Two cubic Beziers meeting at points 10 scaled pixels above and below the centre form a
        /// symmetric filled drop outline.
        /// </summary>
        private static void DrawWaterIcon(Graphics graphics, PointF center, float scale) {
            using (GraphicsPath path = new GraphicsPath())
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(5, 10, 8))) {
                float x = center.X;
                float y = center.Y;
                path.AddBezier(new PointF(x, y - 10f * scale), new PointF(x - 10f * scale, y - 1f * scale), new PointF(x - 8f * scale, y + 9f * scale), new PointF(x, y + 10f * scale));
                path.AddBezier(new PointF(x, y + 10f * scale), new PointF(x + 8f * scale, y + 9f * scale), new PointF(x + 10f * scale, y - 1f * scale), new PointF(x, y - 10f * scale));
                path.CloseFigure();
                graphics.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Black strokes are drawn twice as wide as the white ones and before them, so each white
        /// line appears with a black outline. Category 0 and 1 draw their shapes and return early;
        /// every other category draws a line-based firearm, where categories 4 and up get a longer
        /// barrel and an extra angled stroke.
        /// </summary>
        private static void DrawWeaponSymbol(Graphics graphics, RectangleF bounds, float scale, int weaponId) {
            int category = WeaponCategory(weaponId);
            using (Pen black = new Pen(Color.Black, 6f * scale))
            using (Pen white = new Pen(Color.White, 3f * scale)) {
                black.StartCap = black.EndCap = LineCap.Round;
                white.StartCap = white.EndCap = LineCap.Round;
                if (category == 0) {
                    DrawCircle(graphics, new PointF(bounds.X + 22f * scale, bounds.Y + 18f * scale), 10f * scale, Color.White, Color.Black, 3f * scale);
                    graphics.DrawLine(black, bounds.X + 15f * scale, bounds.Y + 27f * scale, bounds.X + 38f * scale, bounds.Y + 27f * scale);
                    graphics.DrawLine(white, bounds.X + 15f * scale, bounds.Y + 27f * scale, bounds.X + 38f * scale, bounds.Y + 27f * scale);
                    return;
                }
                if (category == 1) {
                    graphics.DrawLine(black, bounds.X + 8f * scale, bounds.Y + 27f * scale, bounds.X + 43f * scale, bounds.Y + 7f * scale);
                    graphics.DrawLine(white, bounds.X + 8f * scale, bounds.Y + 27f * scale, bounds.X + 43f * scale, bounds.Y + 7f * scale);
                    return;
                }
                PointF grip = new PointF(bounds.X + 6f * scale, bounds.Y + 12f * scale);
                // The muzzle end moves from 42 to 54 scaled pixels for categories 4 and 5, which
                // lengthens the barrel line.
                PointF muzzle = new PointF(bounds.X + (category >= 4 ? 54f : 42f) * scale, bounds.Y + 12f * scale);
                PointF magazine = new PointF(bounds.X + 29f * scale, bounds.Y + 22f * scale);
                PointF trigger = new PointF(bounds.X + 22f * scale, bounds.Y + 29f * scale);
                graphics.DrawLine(black, grip, muzzle);
                graphics.DrawLine(black, new PointF(bounds.X + 20f * scale, bounds.Y + 14f * scale), trigger);
                graphics.DrawLine(black, new PointF(bounds.X + 27f * scale, bounds.Y + 16f * scale), magazine);
                if (category >= 4) {
                    graphics.DrawLine(black, bounds.X + 42f * scale, bounds.Y + 14f * scale, bounds.X + 54f * scale, bounds.Y + 24f * scale);
                }
                graphics.DrawLine(white, grip, muzzle);
                graphics.DrawLine(white, new PointF(bounds.X + 20f * scale, bounds.Y + 14f * scale), trigger);
                graphics.DrawLine(white, new PointF(bounds.X + 27f * scale, bounds.Y + 16f * scale), magazine);
                if (category >= 4) {
                    graphics.DrawLine(white, bounds.X + 42f * scale, bounds.Y + 14f * scale, bounds.X + 54f * scale, bounds.Y + 24f * scale);
                }
            }
        }

        /// <summary>
        /// Maps a weapon id to a drawing category: 0 for ids at or below 0, 1 for 1..15, 2 for
        /// 22..24, 3 for 28, 29 and 38, 4 for 25..27 and 30..34, and 5 for 35..37. Every other id,
        /// including 16..21 and 39 and above, falls back to category 2.
        /// </summary>
        private static int WeaponCategory(int id) {
            if (id <= 0) return 0;
            if (id >= 1 && id <= 15) return 1;
            if (id >= 22 && id <= 24) return 2;
            if ((id >= 28 && id <= 29) || id == 38) return 3;
            if ((id >= 25 && id <= 27) || (id >= 30 && id <= 34)) return 4;
            if (id >= 35 && id <= 37) return 5;
            return 2;
        }

        /// <summary>
        /// Builds the bounding square from the centre and radius, then fills before stroking so the
        /// border is drawn over the fill's edge.
        /// </summary>
        private static void DrawCircle(Graphics graphics, PointF center, float radius, Color fill, Color border, float borderWidth) {
            RectangleF rect = new RectangleF(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border, borderWidth)) {
                graphics.FillEllipse(brush, rect);
                graphics.DrawEllipse(pen, rect);
            }
        }

        /// <summary>
        /// Fill then outline on the same rounded path; the path, brush and pen are all disposed at
        /// the end of the call.
        /// </summary>
        private static void DrawRounded(Graphics graphics, RectangleF bounds, float radius, Color fill, Color border, float borderWidth) {
            using (GraphicsPath path = RoundPath(bounds, radius))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border, borderWidth)) {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter-circle arcs, one per corner,
        /// starting at the top-left and going clockwise. The caller owns and must dispose the
        /// returned path. The radius is not limited against the bounds' size.
        /// </summary>
        internal static GraphicsPath RoundPath(RectangleF bounds, float radius) {
            float diameter = radius * 2f;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Creates and disposes a Segoe UI font for every call, sized in points as given. Vertical
        /// alignment is always centred; horizontally, only MiddleLeft and MiddleRight are honoured
        /// and every other ContentAlignment is centred.
        /// </summary>
        private static void DrawText(Graphics graphics, string text, RectangleF bounds, float size, FontStyle style, Color color, ContentAlignment alignment) {
            using (Font font = new Font("Segoe UI", size, style))
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat()) {
                if (alignment == ContentAlignment.MiddleLeft) format.Alignment = StringAlignment.Near;
                else if (alignment == ContentAlignment.MiddleRight) format.Alignment = StringAlignment.Far;
                else format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                // Text that does not fit its rectangle is cut with an ellipsis instead of spilling
                // into the next pill.
                format.Trimming = StringTrimming.EllipsisCharacter;
                graphics.DrawString(text ?? "", font, brush, bounds, format);
            }
        }

        /// <summary>
        /// Integer style allows a leading sign and surrounding whitespace but no group separators
        /// or decimals, so "1,000" and "12.5" both give 0.
        /// </summary>
        private static int ParseInt(string value) {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Same rules as ParseInt but 64-bit; any failure, including overflow, gives 0.
        /// </summary>
        private static long ParseLong(string value) {
            long parsed;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private static int Clamp(int value, int min, int max) {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Blank input becomes the default label. Otherwise underscores and pipes turn into spaces,
        /// the result is trimmed and upper-cased, and it is cut to 10 characters, e.g.
        /// "desert_eagle" becomes "DESERT EAG".
        /// </summary>
        private static string CleanLabel(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "MAOS";
            string cleaned = value.Replace('_', ' ').Replace('|', ' ').Trim().ToUpperInvariant();
            return cleaned.Length <= 10 ? cleaned : cleaned.Substring(0, 10);
        }

        /// <summary>
        /// Short display labels for ids 0..46; ids with no case, such as 13 and 16..21, fall
        /// through to the default.
        /// </summary>
        private static string WeaponNameFromId(int id) {
            switch (id) {
                case 0: return "MAOS";
                case 1: return "SOCO";
                case 2: return "GOLF";
                case 3: return "CACETE";
                case 4: return "FACA";
                case 5: return "TACO";
                case 6: return "PA";
                case 7: return "TACO";
                case 8: return "KATANA";
                case 9: return "SERRA";
                case 10: return "ITEM";
                case 11: return "ITEM";
                case 12: return "ITEM";
                case 14: return "FLOR";
                case 15: return "CANA";
                case 22: return "9MM";
                case 23: return "SILENC.";
                case 24: return "DESERT";
                case 25: return "SHOTGUN";
                case 26: return "SAWNOFF";
                case 27: return "COMBAT";
                case 28: return "UZI";
                case 29: return "MP5";
                case 30: return "AK-47";
                case 31: return "M4";
                case 32: return "TEC-9";
                case 33: return "RIFLE";
                case 34: return "SNIPER";
                case 35: return "RPG";
                case 36: return "MISSIL";
                case 37: return "FOGO";
                case 38: return "MINIGUN";
                case 39: return "BOMBA";
                case 40: return "DETON.";
                case 41: return "SPRAY";
                case 42: return "EXTINT.";
                case 43: return "CAMERA";
                case 44: return "VISOR";
                case 45: return "VISOR";
                case 46: return "PARAQU.";
                default: return "ARMA";
            }
        }

        /// <summary>
        /// Shifts an absolute address by how far the module's actual base is from GtaDefaultBase.
        /// Example: with base 0x00800000, 0x00B6F5F0 becomes 0x00800000 + 0x0076F5F0 = 0x00F6F5F0.
        /// Addresses below the default base, or a non-positive base, are returned unchanged.
        /// </summary>
        private static long RebaseGameAddress(long gtaBase, long gtaAbsoluteAddress) {
            if (gtaBase <= 0 || gtaAbsoluteAddress < GtaDefaultBase) return gtaAbsoluteAddress;
            return gtaBase + (gtaAbsoluteAddress - GtaDefaultBase);
        }

        /// <summary>
        /// First tries the absolute address as given. Only if that read fails or yields an
        /// implausible pointer does it retry at the rebased address. The retry is skipped when
        /// rebasing changes nothing, as happens when the module sits at the default base.
        /// </summary>
        private static bool TryReadGtaPointer(IntPtr handle, long gtaBase, long gtaAbsoluteAddress, out uint value) {
            if (TryReadUInt32(handle, gtaAbsoluteAddress, out value) && IsLikelyPointer(value)) return true;
            long rebased = RebaseGameAddress(gtaBase, gtaAbsoluteAddress);
            return rebased != gtaAbsoluteAddress && TryReadUInt32(handle, rebased, out value) && IsLikelyPointer(value);
        }

        /// <summary>
        /// Unlike TryReadGtaPointer, any successful read at the absolute address is accepted
        /// without a plausibility check, so the rebased address is tried only when that first read
        /// fails.
        /// </summary>
        private static bool TryReadGtaInt32(IntPtr handle, long gtaBase, long gtaAbsoluteAddress, out int value) {
            if (TryReadInt32(handle, gtaAbsoluteAddress, out value)) return true;
            long rebased = RebaseGameAddress(gtaBase, gtaAbsoluteAddress);
            return rebased != gtaAbsoluteAddress && TryReadInt32(handle, rebased, out value);
        }

        /// <summary>
        /// A cheap sanity filter on a 32-bit value: it rejects null and low values below 0x10000
        /// and anything at or above 0xF0000000.
        /// </summary>
        private static bool IsLikelyPointer(uint value) {
            return value >= 0x00010000 && value < 0xF0000000;
        }

        /// <summary>
        /// The helpers below all set the out value to zero before reading, so a failed read leaves
        /// a defined 0 rather than stale data.
        /// </summary>
        private static bool TryReadByte(IntPtr handle, long address, out byte value) {
            value = 0;
            byte[] buffer = new byte[1];
            if (!TryReadBytes(handle, address, buffer)) return false;
            value = buffer[0];
            return true;
        }

        /// <summary>
        /// BitConverter decodes using the host's byte order, which matches the target process when
        /// both run on the same little-endian machine.
        /// </summary>
        private static bool TryReadUInt32(IntPtr handle, long address, out uint value) {
            value = 0;
            byte[] buffer = new byte[4];
            if (!TryReadBytes(handle, address, buffer)) return false;
            value = BitConverter.ToUInt32(buffer, 0);
            return true;
        }

        private static bool TryReadInt32(IntPtr handle, long address, out int value) {
            value = 0;
            byte[] buffer = new byte[4];
            if (!TryReadBytes(handle, address, buffer)) return false;
            value = BitConverter.ToInt32(buffer, 0);
            return true;
        }

        private static bool TryReadFloat(IntPtr handle, long address, out float value) {
            value = 0f;
            byte[] buffer = new byte[4];
            if (!TryReadBytes(handle, address, buffer)) return false;
            value = BitConverter.ToSingle(buffer, 0);
            return true;
        }

        /// <summary>
        /// The shared read primitive: it rejects a zero handle, non-positive addresses and empty
        /// buffers before calling the system.
        /// </summary>
        private static bool TryReadBytes(IntPtr handle, long address, byte[] buffer) {
            if (handle == IntPtr.Zero || address <= 0 || buffer == null || buffer.Length == 0) return false;
            IntPtr read;
            // A partial read counts as failure: the call must succeed and report exactly
            // buffer.Length bytes copied.
            return ReadProcessMemory(handle, new IntPtr(address), buffer, buffer.Length, out read) && read.ToInt64() == buffer.Length;
        }
    }
}
