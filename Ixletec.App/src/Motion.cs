using Ixletec.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Ixletec.App;

/// <summary>
/// Animation that earns its place: a caption or a target saying what is
/// happening is information; a spinner adds activity without adding meaning.
///
/// State changes move for a quarter of a second in <see cref="Motion.State"/>,
/// and anything moving continuously runs only while it is shown.
///
/// The motion also sits here rather than on <c>Theme</c>: motion is a
/// preference and a theme is a look. A dark palette says nothing about a
/// person liking things moving.
/// </summary>
public static class Motion
{
	/// <summary>A state change: fast enough to feel answered, not watched.</summary>
	public static readonly Duration State = TimeSpan.FromMilliseconds(260);

	/// <summary>Arriving content: has to read before there is something to read.</summary>
	public static readonly Duration Reveal = TimeSpan.FromMilliseconds(360);

	/// <summary>Out quickly against a shape that has already started to move.</summary>
	private static readonly IEasingFunction Smooth = new CubicEase { EasingMode = EasingMode.EaseOut };

	/// <summary>Something that wants watching: a recording, a model downloading.</summary>
	public static T Pulse<T>(this T element, double seconds, double lowest)
		where T : UIElement
	{
		// Half the period each way with AutoReverse, so one full dim-and-back takes the given
		// seconds; 2 seconds means 1 second down to the lowest opacity and 1 second back up.
		DoubleAnimation fade = new(1, lowest, TimeSpan.FromSeconds(seconds / 2))
		{
			AutoReverse = true,
			RepeatBehavior = RepeatBehavior.Forever,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
		};

		// Only while it is on screen. An animation that cannot be seen is still
		// running, still repainting, and still in the way of the machine's
		// transcription.
		WhileShown(element,
			() => element.BeginAnimation(UIElement.OpacityProperty, fade),
			() => element.BeginAnimation(UIElement.OpacityProperty, null));

		// Returning the element lets a caller build it, pulse it and set more on it in one
		// expression, as BreathingDot does.
		return element;
	}

	/// <summary>
	/// Ties an animation to an element being shown, and stops it when the
	/// element is hidden.
	/// </summary>
	public static void WhileShown(UIElement element, Action start, Action stop)
	{
		// Each call adds another handler that is never removed, so this is meant to be called once
		// per element for its whole lifetime.
		element.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) start(); else stop(); };

		// IsVisibleChanged fires on changes, not on being handed an element that
		// is already visible. Starting it here as well starts one that arrives
		// visible nobody ever announces.
		if (element.IsVisible) start();
	}

	/// <summary>
	/// A new state: the element rises a few pixels as it arrives.
	///
	/// Only ever called on something that was absent before - it is a
	/// statement about arriving, and a reveal on a control that is already on
	/// screen would read as something happening to it.
	/// </summary>
	public static void Arrive(FrameworkElement element)
	{
		// This replaces whatever RenderTransform the element had; the 8 pixels match the From of
		// the rise below.
		TranslateTransform lift = new(0, 8);
		element.RenderTransform = lift;
		// The local value of 0 sits beneath the animation, which holds its final 1 once it ends,
		// so the element stays visible.
		element.Opacity = 0;

		// Fade and rise share Reveal and the same easing, so they finish on the same frame.
		element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Reveal) { EasingFunction = Smooth });
		lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, Reveal) { EasingFunction = Smooth });
	}

	/// <summary>
	/// A state change, made visible: the element fades to a new opacity.
	/// </summary>
	/// <param name="opacity">The new reading.</param>
	public static void FadeTo(UIElement element, double opacity)
		=> element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, State) { EasingFunction = Smooth });

	/// <summary>A dot that says what something is.</summary>
	public static Ellipse Dot(double size, string brush)
	{
		Ellipse dot = new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
		// The brush argument is a resource key, not a colour, so the dot follows a theme swap
		// without being rebuilt.
		dot.SetResourceReference(Shape.FillProperty, brush);
		return dot;
	}

	/// <summary>The recording mark: pulsing, because someone is speaking into the microphone.</summary>
	public static Ellipse RecordingDot()
	{
		// A fixed red rather than a resource, so the recording dot looks the same under every
		// theme.
		return new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30)), VerticalAlignment = VerticalAlignment.Center }
			.Pulse(seconds: 2, lowest: 0.35);
	}

	/// <summary>The reading line before anyone has read anything: still listening, waiting for a word.</summary>
	public static UIElement BreathingDot() => Dot(7, "Muted").With(d => d.Margin = new Thickness(0))
		.Pulse(seconds: 3.2, lowest: 0.30)
		.With(d => d.HorizontalAlignment = HorizontalAlignment.Center);

	/// <summary>
	/// Three dots in sequence - this is working, this is what to wait for.
	/// </summary>
	public static UIElement TypingDots(double size = 5)
	{
		StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

		for (int i = 0; i < 3; i++)
		{
			Ellipse dot = Dot(size, "Accent");
			// The gap scales with the dot; at the default size of 5 it is 3.5 pixels.
			if (i > 0) dot.Margin = new Thickness(size * 0.7, 0, 0, 0);

			TranslateTransform lift = new();
			dot.RenderTransform = lift;

			// Staggered in time, with an easing and actual movement - lighting
			// the three of them at once is just three identical pulses.
			TimeSpan begin = TimeSpan.FromMilliseconds(i * 160);

			// With begins at 0, 160 and 320 ms in a 1250 ms cycle, each dot rises over the first
			// 312.5 ms, settles by 625 ms and rests for the other half.
			TimeSpan cycle = TimeSpan.FromMilliseconds(1250);

			DoubleAnimationUsingKeyFrames fade = new()
			{
				RepeatBehavior = RepeatBehavior.Forever,
				Duration = cycle,
				BeginTime = begin
			};
			// The first frame is the resting 0.35, so a repeat starts from where the previous
			// cycle ended and does not jump.
			fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromPercent(0)));
			fade.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(0.25), new SineEase()));
			fade.KeyFrames.Add(new EasingDoubleKeyFrame(0.35, KeyTime.FromPercent(0.50), new SineEase()));
			fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromPercent(1)));

			DoubleAnimationUsingKeyFrames rise = new()
			{
				RepeatBehavior = RepeatBehavior.Forever,
				Duration = cycle,
				BeginTime = begin
			};
			rise.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
			rise.KeyFrames.Add(new EasingDoubleKeyFrame(-size * 0.5, KeyTime.FromPercent(0.25), new SineEase()));
			rise.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0.50), new SineEase()));
			rise.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

			// Before its BeginTime a dot shows this local value, so the later dots wait at the
			// same dim level as the rest of the cycle.
			dot.Opacity = 0.35;
			WhileShown(dot,
				() =>
				{
					dot.BeginAnimation(UIElement.OpacityProperty, fade);
					lift.BeginAnimation(TranslateTransform.YProperty, rise);
				},
				() =>
				{
					dot.BeginAnimation(UIElement.OpacityProperty, null);
					lift.BeginAnimation(TranslateTransform.YProperty, null);
				});

			panel.Children.Add(dot);
		}

		return panel;
	}

	/// <summary>
	/// An even wave standing still rather than rippling through you.
	///
	/// Animated it read as something about to move, which is the opposite of
	/// what fits resting on your cursor while you type.
	/// </summary>
	public static FrameworkElement Waveform(double height, string brush = "Accent")
	{
		StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
		// The tallest gain is 16 sixteenths, so the panel height is exactly the tallest bar.
		panel.Height = height;

		// Fixed bar heights in sixteenths of the height, with widths, corners
		// and gaps scaled by the same step.
		double[] gains = { 4, 8, 13, 16, 11, 14, 7, 4 };
		// At a height of 32 the step is 2, making bars 3.6 wide with 2.8 gaps and the tallest 32
		// high.
		double step = height / 16;

		foreach (double gain in gains)
		{
			Rectangle bar = new()
			{
				Width = 1.8 * step,
				Height = gain * step,
				RadiusX = 0.9 * step,
				RadiusY = 0.9 * step,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(panel.Children.Count == 0 ? 0 : 1.4 * step, 0, 0, 0)
			};
			bar.SetResourceReference(Shape.FillProperty, brush);

			panel.Children.Add(bar);
		}

		return panel;
	}

	/// <summary>
	/// A circle with someone's initial in it, coloured from their name.
	///
	/// For "this person's speech belongs to this talk" - a bit of colour and a
	/// letter rather than a photograph, so it says which paragraphs are the
	/// same voice without standing in for anyone's face.
	/// </summary>
	public static Border Avatar(string name, double size = 24)
	{
		// A numbered voice - Speaker 1 - gets the 1, the person's own rather
		// than always "S".
		string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

		// "Speaker 12" gives "12"; any other name gives its first character upper-cased, and an
		// empty name gives "?".
		string letter = SpeakerNaming.IsNumbered(name) && words.Length > 0
			? words[^1] : name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";

		TextBlock initial = new()
		{
			Text = letter,
			FontSize = size * 0.45,
			FontWeight = FontWeights.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};

		// The letter takes the Canvas brush by resource, so it changes with the theme while the
		// background comes from the name.
		initial.SetResourceReference(TextBlock.ForegroundProperty, "Canvas");

		return new Border
		{
			Width = size,
			Height = size,
			CornerRadius = new CornerRadius(size / 2),
			Background = Theme.Speaker(name),
			Child = initial,
			VerticalAlignment = VerticalAlignment.Center
		};
	}
}
