/*
 * Holds two fixed colour sets, dark and light, and hands out one of them through Current according
 * to AppConfig.LightTheme. Current is checked on every access, so callers that read it again after
 * a settings change get the new theme.
 */
using System.Drawing;

namespace ZalneVia
{
    /// <summary>Цвета интерфейса: тёмная и светлая тема.</summary>
    internal sealed class Palette
    {
        /// <summary>
        /// The two instances are shared, so assigning a field on the value from Current changes
        /// that theme for every later caller.
        /// </summary>
        public Color FormBack, InputBack, InputFore, Label, BtnBack, BtnFore, BtnBorder, BtnHover;

        private static readonly Palette Dark = new Palette
        {
            FormBack = Color.FromArgb(32, 34, 38), InputBack = Color.FromArgb(45, 48, 54),
            InputFore = Color.FromArgb(232, 234, 237), Label = Color.FromArgb(160, 166, 175),
            BtnBack = Color.FromArgb(52, 56, 63), BtnFore = Color.FromArgb(232, 234, 237),
            BtnBorder = Color.FromArgb(72, 77, 86), BtnHover = Color.FromArgb(66, 71, 80)
        };

        private static readonly Palette Light = new Palette
        {
            FormBack = Color.FromArgb(246, 247, 249), InputBack = Color.White,
            InputFore = Color.FromArgb(30, 32, 36), Label = Color.FromArgb(96, 102, 112),
            BtnBack = Color.FromArgb(234, 236, 240), BtnFore = Color.FromArgb(30, 32, 36),
            BtnBorder = Color.FromArgb(200, 204, 211), BtnHover = Color.FromArgb(222, 225, 230)
        };

        public static Palette Current { get { return AppConfig.LightTheme ? Light : Dark; } }
    }
}
