/*
 * Represents a colour as hue, saturation and luminance, each held as a 0–1 float, plus an alpha
 * byte, and converts to and from the platform RGB Color. The Color constructor derives the three
 * components from the byte channels. ToColor runs the reverse mapping: it splits the hue wheel
 * into sixths and rebuilds each channel from two luminance bounds. The Modify, Lighter and Darker
 * helpers never change the current value; each scales one component toward 0 or 1 and returns a
 * new struct. Only the property setters clamp to 0–1, and the constructors store whatever they are
 * given.
 */
namespace C1.Phone
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// Hue/saturation/luminance (HSL) color
    /// </summary>
    public struct C1HslColor
    {
        private float _h; // Hue (0-1)
        private float _s; // Saturation (0-1)
        private float _l; // Luminance (0-1)
        /// <summary>
        /// Alpha is kept as a byte so that it passes through the RGB round trip unchanged.
        /// </summary>
        private byte _a; // alpha

        /// <summary>
        /// Colours built this way are fully opaque, because alpha is fixed at 255.
        /// </summary>
        public C1HslColor(float h, float s, float l)
        {
            _h = h;
            _s = s;
            _l = l;
            _a = 255;
        }

        public C1HslColor(byte a, float h, float s, float l)
        {
            _h = h;
            _s = s;
            _l = l;
            _a = a;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="C1HslColor"/> structure based off the specified Windows Color.
        /// </summary>
        /// <param name="rgbColor">The <see cref="Color"/> structure from which to get initial values.</param>
        public C1HslColor(Color rgbColor)
        {
            // Channels are scaled to 0–1 by multiplying with 1/255. The byte values are kept as
            // well, so the min/max tests below compare exact integers rather than floats.
            var r = rgbColor.R;
            var g = rgbColor.G;
            var b = rgbColor.B;
            var red = r * one255th;
            var green = g * one255th;
            var blue = b * one255th;
            _a = rgbColor.A;
            // The largest channel decides the hue sector, counted in sixths of a turn: red gives a
            // hue near 0, green near 2 and blue near 4.
            var minComponent = r < g ? (r < b ? r : b) : (g < b ? g : b);
            var maxComponent = r > g ? (r > b ? r : b) : (g > b ? g : b);
            var min = minComponent * one255th;
            var max = maxComponent * one255th;

            _h = 0f;
            // If the distance between min and max is 0, then the color is a shade 
            // of gray, and no adjusting of hue is needed..
            if (maxComponent != minComponent)
            {
                // Calculate the hue value
                if (maxComponent == r)
                {
                    // Example: pure red (255, 0, 0) gives (0 − 0) / (1 − 0) = 0, so the hue is 0.
                    _h = (green - blue) / (max - min);
                }
                else
                {
                    if (maxComponent == g)
                    {
                        // Example: pure green (0, 255, 0) gives 2 + 0 = 2, which becomes 2/6 ≈
                        // 0.333 below.
                        _h = 2f + ((blue - red) / (max - min));
                    }
                    else
                    {
                        if (maxComponent == b)
                        {
                            // Example: pure blue (0, 0, 255) gives 4 + 0 = 4, which becomes 4/6 ≈
                            // 0.667 below.
                            _h = 4f + ((red - green) / (max - min));
                        }
                    }
                }
            }

            // If hue is negative, then a full turn (6) must be added...
            if (_h < 0)
            {
                // Example: (255, 0, 128) gives (0 − 0.502) / 1 ≈ −0.502, which is shifted to ≈
                // 5.498 and then scaled to ≈ 0.916.
                _h += 6;
            }

            // hue values range from 0 to 1
            _h = _h * oneSixth;

            // Calculate luminance
            _l = (min + max) / 2.0f;

            // Calculate saturation
            if (maxComponent == minComponent)
            {
                // Greys have no chroma, so saturation is 0 and the hue stays at the 0 set above.
                _s = 0f;
            }
            else if (_l <= half)
            {
                // For the darker half, chroma is divided by max + min; pure red gives (1 − 0) / (1
                // + 0) = 1.
                _s = (max - min) / (max + min);
            }
            else
            {
                // For the lighter half, the divisor is mirrored around 1 so that saturation stays
                // within 0–1. Example: (255, 128, 128) gives l ≈ 0.751 and s ≈ 0.498 / (2 − 1 −
                // 0.502) ≈ 1.
                _s = (max - min) / ((2f - max) - min);
            }
        }


        /// <summary>
        /// Gets and sets the Hue.
        /// </summary>
        public float Hue
        {
            get { return _h; }
            set
            {
                // Out-of-range values are clamped, so 1.2 stores 1 and −0.3 stores 0. Saturation
                // and Luminance below behave the same way.
                _h = Math.Max(0, Math.Min(1, value));
            }
        }

        /// <summary>
        /// Gets and sets the Saturation.
        /// </summary>
        public float Saturation
        {
            get { return _s; }
            set
            {
                _s = Math.Max(0, Math.Min(1, value));
            }
        }

        /// <summary>
        /// Gets and sets the Luminance.
        /// </summary>
        public float Luminance
        {
            get { return _l; }
            set
            {
                _l = Math.Max(0, Math.Min(1, value));
            }
        }

        public byte Alpha
        {
            get { return _a; }
            set { _a = value; }
        }

        /// <summary>
        /// Lightens the color by the specified percent.
        /// </summary>
        /// <param name="percent">Lightens or darkens the luminance of the color (between -100 and 100).</param>
        /// <returns>A <see cref="C1HslColor"/> that represents this instance.</returns>
        internal C1HslColor Lighter(int percent)
        {
            // A negative percent scales luminance toward 0 by that share of itself, while a
            // positive one closes that share of the gap to 1. With l = 0.4, −50 gives 0.2 and +50
            // gives 0.7. The result comes from the three-value constructor, so its alpha is 255.
            float value = _l;
            if (percent < 0)
            {
                value = value + (value * percent * 0.01f);
            }
            else
            {
                value = value + ((1 - value) * percent * 0.01f);

            }

            return new C1HslColor(_h, _s, value);
        }

        /// <summary>
        /// Darkens the color by the specified percent.
        /// </summary>
        /// <param name="percent">Lightens or darkens the luminance of the color (between -100 and 100).</param>
        /// <returns>A <see cref="C1HslColor"/> that represents this instance.</returns>
        internal C1HslColor Darker(int percent)
        {
            float value = _l;
            if (percent < 0)
            {
                // Darker mirrors Lighter: a positive percent moves toward 0 and a negative one
                // toward 1. So Darker(-50) on l = 0.4 gives 0.4 + 0.6 × 0.5 = 0.7, the same as
                // Lighter(50).
                value = value - ((1 - value) * percent * 0.01f);
            }
            else
            {
                value = value - (value * percent * 0.01f);
            }

            return new C1HslColor(_h, _s, value);
        }

        /// <summary>
        /// Increases or decreases the luminance of the current <see cref="C1HslColor"/> by the
        /// specified percentage.
        /// </summary>
        /// <param name="percent">The percentage by which to increase or decrease the luminance. Valid values are -1 through 1.</param>
        /// <returns></returns>
        internal C1HslColor ModifyLuminance(float percent)
        {
            // Unlike Lighter and Darker, the percent here is a fraction from −1 to 1, and anything
            // outside that range throws.
            if (percent < -1 || percent > 1)
            {
                throw new ArgumentException(@"The percent parameter must be between -1 and 1");
            }

            float value = _l;
            if (percent > 0)
            {
                // A positive fraction closes that share of the gap to 1; with l = 0.2 and 0.5 the
                // result is 0.6.
                value = value + ((1 - value) * percent);
            }
            else
            {
                // A negative fraction shrinks toward 0; with l = 0.2 and −0.5 the result is 0.1.
                value = value + (value * percent);
            }

            // Alpha is carried over here, whereas Lighter and Darker reset it to 255.
            return new C1HslColor(_a, _h, _s, value);
        }

        /// <summary>
        /// Increases or decreases the Saturation of the current <see cref="C1HslColor"/> by the
        /// specified percentage.
        /// </summary>
        /// <param name="percent">The percentage by which to increase or decrease the Saturation. Valid values are -1 through 1.</param>
        /// <returns></returns>
        internal C1HslColor ModifySaturation(float percent)
        {
            if (percent < -1 || percent > 1)
            {
                throw new ArgumentException(@"The percent parameter must be between -1 and 1");
            }

            float value = _s;
            if (percent > 0)
            {
                // Follows the same rule as ModifyLuminance: s = 0.4 with 0.5 gives 0.7, and with
                // −0.5 gives 0.2.
                value = value + ((1 - value) * percent);
            }
            else
            {
                value = value + (value * percent);
            }

            return new C1HslColor(_a, _h, value, _l);
        }

        /// <summary>
        /// Increases or decreases the Hue of the current <see cref="C1HslColor"/> by the
        /// specified percentage.
        /// </summary>
        /// <param name="percent">The percentage by which to increase or decrease the Hue. Valid values are -1 through 1.</param>
        /// <returns></returns>
        internal C1HslColor ModifyHue(float percent)
        {
            if (percent < -1 || percent > 1)
            {
                throw new ArgumentException(@"The percent parameter must be between -1 and 1");
            }

            float value = _h;
            if (percent > 0)
            {
                // Hue is scaled toward 1 or 0 in the same way rather than rotated around the
                // wheel. So h = 0.8 with 0.5 gives 0.9, and with −0.5 gives 0.4.
                value = value + ((1 - value) * percent);
            }
            else
            {
                value = value + (value * percent);
            }

            return new C1HslColor(_a, value, _s, _l);

        }

        /// <summary>
        /// Converts this <see cref="C1HslColor"/> instance to a Windows <see cref="Color"/>.
        /// </summary>
        /// <returns></returns> 
        internal Color ToColor()
        {
            // Uses the stored alpha.
            return ToColor(Alpha);
        }

        /// <summary>
        /// Converts this <see cref="C1HslColor"/> instance to a Windows <see cref="Color"/>.
        /// </summary>
        /// <returns></returns> 
        internal Color ToColor(byte alpha)
        {
            float r;
            float g;
            float b;
            // luminance is the upper channel bound and luminance2 the lower one, and every channel
            // ends up between them. For l = 0.5 and s = 1 they are 1 and 0; for l = 0.75 and s = 1
            // they are 1 and 0.5.
            float luminance = _l < half ? _l * (1 + _s) : _l + _s - _l * _s;
            float luminance2 = 2 * _l - luminance;
            // Red reads the hue a third of a turn ahead of green and blue a third behind it, each
            // wrapped back into 0–1. So h = 0 gives red 1/3, green 0 and blue about 2/3.
            float redHue = _h + oneThird;
            if (redHue > 1)
            {
                redHue--;
            }
            float greenHue = _h;
            float blueHue = _h - oneThird;
            if (blueHue < 0)
            {
                blueHue++;
            }
            // calculate red
            if (redHue < oneSixth)
            {
                // Each channel follows the same piecewise ramp. It rises from the lower to the
                // upper bound over the first sixth, stays at the upper bound until one half, falls
                // back until two thirds, then stays at the lower bound. Example: for h = 0, s = 1,
                // l = 0.5, red sits at 1/3 in the upper flat part, so r = 1, and green sits at 0,
                // the start of the ramp, so g = 0.
                r = (luminance - luminance2) * redHue * 6 + luminance2;
            }
            else if (redHue < half)
            {
                r = luminance;
            }
            else if (redHue < twoThirds)
            {
                r = (luminance - luminance2) * (twoThirds - redHue) * 6 + luminance2;
            }
            else
            {
                r = luminance2;
            }
            // calculate green
            if (greenHue < oneSixth)
            {
                g = (luminance - luminance2) * greenHue * 6 + luminance2;
            }
            else if (greenHue < half)
            {
                g = luminance;
            }
            else if (greenHue < twoThirds)
            {
                g = (luminance - luminance2) * (twoThirds - greenHue) * 6 + luminance2;
            }
            else
            {
                g = luminance2;
            }
            // calculate blue
            if (blueHue < oneSixth)
            {
                b = (luminance - luminance2) * blueHue * 6 + luminance2;
            }
            else if (blueHue < half)
            {
                b = luminance;
            }
            else if (blueHue < twoThirds)
            {
                b = (luminance - luminance2) * (twoThirds - blueHue) * 6 + luminance2;
            }
            else
            {
                b = luminance2;
            }

            // Convert.ToByte rounds each scaled channel to the nearest byte. It throws
            // OverflowException if the result lies outside 0–255, which can happen when a
            // constructor was given components outside 0–1.
            return Color.FromArgb(alpha, Convert.ToByte(r * 255f),
                Convert.ToByte(g * 255), Convert.ToByte(b * 255));
        }

        /// <summary>
        /// Converts the specified HSL values to a Windows <see cref="Color"/>.
        /// </summary>
        /// <param name="h">The Hue value. Valid values are 0-1.</param>
        /// <param name="s">The Saturation value. Valid values are 0-1.</param>
        /// <param name="l">The Luminance value. Valid values are 0-1.</param>
        /// <returns></returns> 
        internal static Color ToColor(float h, float s, float l)
        {
            // The static overload always returns an opaque colour.
            var hsl = new C1HslColor(h, s, l);
            return hsl.ToColor(255);
        }

        /// <summary>
        /// Float approximations of the fractions used to split the hue wheel and to scale bytes to
        /// 0–1.
        /// </summary>
        private const float half = 0.5f;
        private const float oneThird = 0.33333334f;
        private const float twoThirds = 0.6666667f;
        private const float oneSixth = 0.16666667f;
        private const float one255th = 0.003921569f;
    }
}
