/*
 * Crops a bitmap to the area that differs from its background. CutEmpty stores the image in _bmp.
 * GetColor then takes the most frequent reduced color on a 100-pixel grid as the background, and
 * GetX and GetY write the content bounds through their ref arguments. The original bitmap is
 * returned instead when the crop's sides differ by a factor over 5 or when any step in the try
 * block throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace Quaratra.Tools
{
	public class AutoCut
	{
		/// <summary>
		/// Set on each CutEmpty call and read by GetColor, GetX and GetY, so those helpers only see
		/// the image of the current call.
		/// </summary>
		private Bitmap _bmp;

		private const int Step = 5;
		private const int Compare = 3;

		public Bitmap CutEmpty(Bitmap bitmap)
		{
			_bmp = bitmap;
			if (_bmp == null)
			{
				return bitmap;
			}
			try
			{
				var clr = GetColor();
				int x0 = -1;
				int x1 = -1;

				GetX(clr, ref x0, ref x1);

				int y0 = -1;
				int y1 = -1;
				GetY(clr, ref y0, ref y1);

				var newBmp = new Bitmap(bitmap);

				var result = newBmp.Clone(new Rectangle(x0, y0, x1 - x0, y1 - y0), newBmp.PixelFormat);
				// For example, a 600x100 crop gives a ratio of 6, so the uncropped bitmap is
				// returned.
				if ((double)result.Width / result.Height > 5 ||
				    (double)result.Height / result.Width > 5)
					return bitmap;

				return result;
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return bitmap;
			}
		}
		private void GetX(int border, ref int x0, ref int x1)
		{
			int width = -1;
			// Samples rows y = 5, 105, 205 and so on. In each row, x0 is the first 5-pixel step
			// from the left whose reduced color differs from the background by more than 3, and x1
			// is the first such step from the right.
			for (int y = Step; y < _bmp.Height; y += 100)
			{
				for (int x = 0; x < _bmp.Width; x += Step)
				{
					if (Math.Abs(GetIntColor(_bmp.GetPixel(x, y)) - border) > Compare)
					{
						x0 = x;
						break;
					}
				}
				if (x0 != -1)
				{
					for (int x = _bmp.Width - 1; x >= 0; x -= Step)
					{
						if (Math.Abs(GetIntColor(_bmp.GetPixel(x, y)) - border) > Compare)
						{
							x1 = x;
							break;
						}
					}
					// The first span over 20 is stored in width, and the next such span returns if
					// it is within 10 of it: 260 then 257 keeps this row's x0 and x1, while 260
					// then 200 clears width. With no match, both bounds stay -1.
					if (Math.Abs(x0 - x1) > 20 && x1 != -1)
					{
						if (width == -1)
						{
							width = x1 - x0;
						}
						else
						{
							if (Math.Abs(width - (x1 - x0)) < 10)
							{
								return;
							}
							width = -1;
						}
					}
					x0 = -1;
					x1 = -1;
				}
			}
		}
		/// <summary>
		/// Runs the same search as GetX down columns x = 5, 105 and so on, giving y0 and y1.
		/// </summary>
		private void GetY(int border, ref int y0, ref int y1)
		{
			int width = -1;
			for (int x = Step; x < _bmp.Width; x += 100)
			{
				for (int y = 0; y < _bmp.Height; y += Step)
				{
					if (Math.Abs(GetIntColor(_bmp.GetPixel(x, y)) - border) > Compare)
					{
						y0 = y;
						break;
					}
				}
				if (y0 != -1)
				{
					for (int y = _bmp.Height - 1; y >= 0; y -= Step)
					{
						if (Math.Abs(GetIntColor(_bmp.GetPixel(x, y)) - border) > Compare)
						{
							y1 = y;
							break;
						}
					}
					if (Math.Abs(y0 - y1) > 20 && y1 != -1)
					{
						if (width == -1)
						{
							width = y1 - y0;
						}
						else
						{
							if (Math.Abs(width - (y1 - y0)) < 10)
							{
								return;
							}
							width = -1;
						}
					}
					y0 = -1;
					y1 = -1;
				}
			}
		}


		private int GetColor()
		{
			var cs = new List<IntColors>();
			for (int y = 0; y < _bmp.Height; y += 100)
			{
				for (int x = 0; x < _bmp.Width; x += 100)
				{
					var clr = GetIntColor(_bmp.GetPixel(x, y));
					var item = cs.FirstOrDefault(c => c.Color == clr);
					if (item != null)
					{
						cs.First(c => c.Color == clr).Count++;
					}
					else
					{
						cs.Add(new IntColors { Count = 1, Color = clr });
					}
				}
			}
			// Sorts ascending by count, so Last is the most frequently sampled reduced color.
			cs.Sort((x, y) => x.Count - y.Count);
			return cs.Last().Color;
		}

		private int GetIntColor(Color color)
		{
			// Each channel is divided by 10 before summing, so results run from 0 to 75; for
			// example, (200, 100, 50) gives 35.
			var red = color.R / 10;
			var green = color.G / 10;
			var blue = color.B / 10;
			return red + green + blue;
		}
	}

	[DebuggerDisplay("Color = {Color}, Count = {Count}")]
	public class IntColors
	{
		public int Color { get; set; }
		public int Count { get; set; }
	}
}
