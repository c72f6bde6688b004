using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ixletec.App;

/// <summary>
/// Something shaped like you speaking, and standing still when you do not.
///
/// A row of bars. It does not draw your voice; it shows there is a
/// microphone open and someone speaking into it.
///
/// And it stands still when it is not speaking: every bar rests at the
/// minimum height, and rises by its own weight when there is something to
/// show.
/// </summary>
public sealed class LevelBars : StackPanel
{
	/// <summary>
	/// Each bar's weight - the proportions the mark is built on, shared so
	/// the same numbers are not typed in two places.
	/// </summary>
	public static readonly double[] Live = { 0.5, 0.85, 1.0, 0.75, 0.45 };

	/// <summary>The pill's wider mark.</summary>
	public static readonly double[] Pill = { 0.45, 0.75, 1.0, 0.85, 1.0, 0.75, 0.45 };

	private readonly Rectangle[] _bars;
	private readonly double[] _weights;
	private readonly double _height;
	private readonly double _minimum;
	private readonly Func<double, double, Brush>? _colour;
	/// <summary>
	/// The eased level carries over between sets; it is the only state that makes one update depend
	/// on the one before.
	/// </summary>
	private double _shown;

	public LevelBars(double[] weights, double height = 16, double width = 3, double spacing = 2.5, double minimum = 3, string brush = "Accent", Func<double, double, Brush>? colour = null)
	{
		Orientation = Orientation.Horizontal;
		VerticalAlignment = VerticalAlignment.Center;
		HorizontalAlignment = HorizontalAlignment.Center;
		Height = height;
		_weights = weights;
		_height = height;
		_minimum = minimum;
		_colour = colour;

		_bars = new Rectangle[weights.Length];

		for (int i = 0; i < weights.Length; i++)
		{
			Rectangle bar = new()
			{
				Width = width,
				Height = minimum,
				RadiusX = width / 2,
				RadiusY = width / 2,
				VerticalAlignment = VerticalAlignment.Center
			};

			if (i > 0) bar.Margin = new Thickness(spacing, 0, 0, 0);
			// When a colour function is given, no resource fill is set here and each bar is
			// painted on every Level set instead.
			if (colour == null) bar.SetResourceReference(Shape.FillProperty, brush);

			_bars[i] = bar;
			Children.Add(bar);
		}

		// Runs the setter once so every bar starts at the minimum and, with a colour function,
		// gets its first fill; _shown stays 0.
		Level = 0;
	}

	/// <summary>
	/// How loud you are speaking, 0 to 1.
	///
	/// Eased toward the level rather than jumping to it: a bar that lands
	/// wherever you breathed last reads as a mistake, not as a measurement.
	///
	/// The bars only change when this is set, so they stand still when there
	/// is nothing to show.
	/// </summary>
	public double Level
	{
		set
		{
			double level = Math.Clamp(value, 0, 1);

			// Up faster than down, which is how a needle moves too - a peak is
			// something someone said, and should land where they did it.
			_shown += (level - _shown) * (level > _shown ? 0.65 : 0.35);

			// The 0.8 power lifts quiet levels; 0.1 shows as about 0.16, so soft speech still
			// moves the bars.
			double shape = Math.Pow(_shown, 0.8);

			for (int i = 0; i < _bars.Length; i++)
			{
				// With the defaults of height 16 and minimum 3, a weight of 1 at full shape
				// reaches 16 and a weight of 0.5 reaches 9.5. Max keeps the minimum even when the
				// weight is zero or below.
				double height = Math.Max(_minimum, _minimum + (_height - _minimum) * _weights[i] * shape);

				// Setting a value it has already reached repaints a bar that
				// did not move.
				if (Math.Abs(_bars[i].Height - height) > 0.25) _bars[i].Height = height;

				Brush? colour = _colour?.Invoke(_shown, _weights[i]);
				// A null from the colour function leaves the bar's previous fill in place.
				if (colour != null) _bars[i].Fill = colour;
			}
		}
	}
}
