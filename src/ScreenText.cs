/*
 * Holds the settings for drawing one piece of text: font family, size and color, a position, a
 * format string, a centering flag, and an optional shadow with its own color and x/y offset.
 */
using System.Drawing;

namespace Sunscape
{
	internal class ScreenText
	{
		/// <summary>
		/// Copies each argument into the public field of the same name.
		/// </summary>
		public ScreenText(string fontFamily, int fontSize, Color fontColor, int posX, int posY, string format, bool centered, bool shadow, Color shadowColor, int shadowOffX, int shadowOffY)
		{
			this.fontFamily = fontFamily;
			this.fontSize = fontSize;
			this.fontColor = fontColor;
			this.posX = posX;
			this.posY = posY;
			this.format = format;
			this.centered = centered;
			this.shadow = shadow;
			this.shadowColor = shadowColor;
			this.shadowOffX = shadowOffX;
			this.shadowOffY = shadowOffY;
		}		
		
		public string fontFamily;
		public int fontSize;
		public Color fontColor;
		public int posX;
		public int posY;
		public string format;
		public bool centered;
		public bool shadow;
		public Color shadowColor;
		public int shadowOffX;
		public int shadowOffY;
	}
}
