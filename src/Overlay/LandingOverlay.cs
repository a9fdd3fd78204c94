using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Threading;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Overlay.InSim;
using ValdaTec.Theme;

namespace ValdaTec.Overlay;

/// Displays a single small window of touchdown numbers, gate calls or a flight
/// summary, then hides it again after a hold time.
public sealed class LandingOverlay
{
	public const int MinTouchdownSec = 5;
	public const int MaxTouchdownSec = 30;
	public const int DefaultTouchdownSec = 8;
	public const int SummarySec = 10;

	const int EnterMs = 280;
	const int ExitMs = 200;
	const int ReducedFadeMs = 150;
	const int DipOutMs = 100;
	const int DipInMs = 150;
	const double SlideDip = 24;
	const double RiseDip = 16;
	const double TopFraction = 0.09;

	public static readonly Win32PlatformOptions Win32Options = new();

	static Easing EaseOut => OverlayView.EaseOut;

	/// <summary>
	/// Configure, SetEnabled or a preview must turn this on before recorder or monitor updates show
	/// anything.
	/// </summary>
	bool _enabled;
	bool _gateEnabled = true;
	/// <summary>
	/// Clamped to 0..2 and passed unchanged to the palette and to the in-sim host.
	/// </summary>
	int _opacityLevel = 1;
	int _touchdownSec = DefaultTouchdownSec;
	OverlayWindow? _window;
	double _scale = 1; // monitor scale the window was sized for
	readonly DispatcherTimer _hold = new();
	Phase _phase = Phase.Hidden;
	/// <summary>
	/// Generation counter: each new animation or StopAnim bumps it, so callbacks and fallback
	/// timers from an older run see a mismatch and do nothing.
	/// </summary>
	int _anim;
	/// <summary>
	/// Last alpha applied, so an exit can fade from wherever an enter left off.
	/// </summary>
	byte _alpha;
	int _finalY, _x, _y; // placement, to restart a Hide from mid-enter
	(int X, int Y, int W, int H) _mon;
	/// <summary>
	/// Latched once acrylic was asked for and not composited; reset only when the window is closed.
	/// </summary>
	bool _blurFailed;
	/// Landing T of the touchdown card on screen, if any.
	int? _showingLandingT;
	InSimPlateHost? _inSim;
	bool _simShowing;
	/// The card on show, as a way to build it again, and when its hold ends (RedrawNow).
	(Func<Control> Make, DateTime Until)? _onShow;

	/// The two sources that feed the card, each with its own dedupe state.
	sealed class Channel
	{
		public object? Source;
		public (int T, int Touchdowns)? SeenLanding;
		public PreviewDto? SeenPreview;
		public int? SeenGate;
	}

	enum Phase { Hidden, Entering, Shown, Exiting }

	readonly Channel _flight = new(), _monitor = new();

	public LandingOverlay()
	{
		// One shot: the hold ends with a hide, and every Present restarts it with its own
		// interval.
		_hold.Tick += (_, _) =>
		{
			_hold.Stop();
			Hide();
		};
	}

	public bool Enabled => _enabled;

	/// <summary>In-sim delivery. A ready host shows the card on the simulator's
	/// swapchain instead of any window of our own; null — or a host that cannot
	/// show — and the card falls back to the floating window.</summary>
	public void SetInSim(InSimPlateHost? host)
	{
		// Same host again keeps any card it is already drawing.
		if (host == _inSim) return;
		// Switching hosts mid-card: the old one must stop drawing before the new
		// one starts.
		if (_simShowing) { _inSim?.Hide(); _simShowing = false; _hold.Stop(); }
		_inSim = host;
	}

	public void Configure(bool enabled, int opacityLevel, int touchdownSec)
	{
		// Out-of-range levels are clamped, not rejected.
		_opacityLevel = Math.Clamp(opacityLevel, 0, 2);
		_touchdownSec = ClampSeconds(touchdownSec);
		SetEnabled(enabled);
	}

	public static int ClampSeconds(int s) => Math.Clamp(s, MinTouchdownSec, MaxTouchdownSec);

	public void SetEnabled(bool on)
	{
		_enabled = on;
		if (!on && _simShowing)
		{
			_inSim?.Hide();
			_simShowing = false;
			_hold.Stop();
		}
		if (on) EnsureWindow();
		else if (_phase == Phase.Hidden) CloseWindow();
		else Hide(); // the exit tween closes it at rest
	}

	public void SetOpacityLevel(int level)
	{
		_opacityLevel = Math.Clamp(level, 0, 2);
		if (_window == null) return; // applied at next show
		// An exiting card is not restyled; the next show picks the material up through
		// ApplyMaterial.
		if (_phase == Phase.Exiting) return;
		// A live glass↔clear flip animates the material as its own step.
		if (_phase != Phase.Hidden && _window.BlurMode != Want().Blur)
		{
			// The enter tween is cut short at full opacity so the dip-out starts from a visible
			// card.
			if (_phase == Phase.Entering)
			{
				StopAnim();
				SetAlpha(255);
				_phase = Phase.Shown;
				(_window.View.Current as IOverlayCard)?.Reveal();
			}
			Restyle(_window);
			return;
		}
		// Hidden, or no change between glass and clear: apply directly with no dip.
		ApplyMaterial(_window);
	}

	public void SetTouchdownSeconds(int s) => _touchdownSec = ClampSeconds(s);
	public void SetGateEnabled(bool on) => _gateEnabled = on;

	// ---- wiring from the recorder (live) and the web monitor (preview) -----

	public void ObserveFlight(object recorder, LandingGroup? landing, PreviewDto? preview,
	                          GateCall? gate = null)
		=> Observe(_flight, recorder, landing, preview, gate);

	public void ObserveMonitor(object monitor, LandingGroup? landing, PreviewDto? preview)
		=> Observe(_monitor, monitor, landing, preview);

	void Observe(Channel ch, object source, LandingGroup? landing, PreviewDto? preview,
	             GateCall? gate = null)
	{
		// Reference identity, not equality, decides whether this is a new recorder or monitor.
		if (!ReferenceEquals(source, ch.Source))
		{
			// A new source: keep its current snapshot as the baseline rather than
			// announcing what happened before the overlay was wired to it.
			ch.Source = source;
			ch.SeenLanding = landing == null ? null : (landing.T, landing.Touchdowns);
			ch.SeenPreview = preview;
			ch.SeenGate = gate?.Seq;
			return;
		}

		// Gate calls dedupe on Seq; a repeated Seq is never shown twice.
		if (gate != null && gate.Seq != ch.SeenGate)
		{
			ch.SeenGate = gate.Seq;
			// The seen state advances even when disabled, so turning the overlay on later does not
			// replay old events.
			if (_enabled && _gateEnabled) ShowGate(gate);
		}

		// A landing is new when either its T or its touchdown count changes, so a second touchdown
		// on the same landing shows again. A null landing never clears the baseline.
		if (landing != null && landing.T != ch.SeenLanding?.T
		    || landing != null && landing.Touchdowns != ch.SeenLanding?.Touchdowns)
		{
			ch.SeenLanding = (landing.T, landing.Touchdowns);
			if (_enabled) ShowTouchdown(landing);
		}

		// Previews dedupe by reference, so an equal but freshly built preview shows again.
		if (preview is not null && !ReferenceEquals(preview, ch.SeenPreview))
		{
			ch.SeenPreview = preview;
			if (_enabled) ShowSummary(preview);
		}
	}

	// ----------------------------------------------------------------- show --

	public void ShowSample()
	{
		// One preview in five is a departure card, so the gate variant
		// can be seen without waiting for a flight.
		if (_gateEnabled && Random.Shared.Next(5) == 0)
		{
			ShowGate(OverlayCards.NextGateSample());
			return;
		}
		// ShowSample does not check Enabled; it is the one path that shows while disabled.
		ShowTouchdown(OverlayCards.NextSample());
	}

	public void ShowGate(GateCall c)
	{
		Show(() => new GateView(OverlayCards.Gate(c)), TimeSpan.FromSeconds(_touchdownSec));
		// Set after Present, since presenting does not touch this field.
		_showingLandingT = null;
	}

	public void ShowTouchdown(LandingGroup g)
	{
		var card = OverlayCards.Touchdown(g);
		Show(() => new TouchdownView(card), TimeSpan.FromSeconds(_touchdownSec));
		_showingLandingT = card.LandingT;
	}

	public void ShowSummary(PreviewDto p)
	{
		Show(() => new SummaryView(OverlayCards.Summary(p)), TimeSpan.FromSeconds(SummarySec));
		_showingLandingT = null;
	}

	void Show(Func<Control> make, TimeSpan hold)
	{
		_onShow = (make, DateTime.UtcNow + hold);
		Present(make(), hold);
	}

	/// <summary>
	/// Draws the card on show again, so a plate whose add-ons were just put in place shows it now.
	/// Without refresh only a card already on the plate is redrawn; with it the card is presented
	/// again for the rest of its hold, wherever it can show.
	/// </summary>
	public void RedrawNow(bool refresh)
	{
		if (_onShow is not { } shown || (_phase == Phase.Hidden && !_simShowing)) return;
		var left = shown.Until - DateTime.UtcNow;
		if (left <= TimeSpan.Zero) return;
		if (_simShowing) _inSim?.Show(shown.Make(), _opacityLevel, left, Motion.Reduced);
		else if (refresh && _phase != Phase.Exiting) Present(shown.Make(), left);
	}

	void Present(Control content, TimeSpan hold)
	{
		var reduced = Motion.Reduced;
		// The in-sim plate wins whenever it can take the card and nothing of our
		// own is on screen.
		if (_inSim is { CanShow: true } sim && _phase == Phase.Hidden)
		{
			sim.Show(content, _opacityLevel, hold, reduced);
			_simShowing = true;
			_hold.Stop();
			_hold.Interval = hold;
			_hold.Start();
			return;
		}
		if (_simShowing)
		{
			_inSim?.Hide();
			_simShowing = false;
		}

		// Under reduced motion cards get no Hold/Reveal choreography.
		IOverlayCard? card = reduced ? null : content as IOverlayCard;

		if (_phase is Phase.Entering or Phase.Shown && _window is { } w)
		{
			// Already on screen: swap in place so it never fades or moves.
			var entering = _phase == Phase.Entering;
			// While entering there is no settled previous card to hold against, so null is passed.
			card?.Hold(entering ? null : w.View.Current);
			w.View.Present(content, animate: !reduced);
			// Reveal after Present, on its own post.
			if (!entering && card is not null)
				Dispatcher.UIThread.Post(card.Reveal, DispatcherPriority.Render);
		}
		else
		{
			// The card lives on the simulator's monitor; its scale sizes the card
			// and the corner clip for this presentation.
			_mon = OverlayNative.SimMonitor();
			// Scale is read at the monitor's centre point; with W=2560, H=1440 at origin that is
			// (1280, 720).
			_scale = OverlayNative.MonitorScale(_mon.X + _mon.W / 2, _mon.Y + _mon.H / 2);
			// May recreate the window if the scale changed since it was last cut.
			var win = WindowFor(_scale);
			card?.Hold(null);
			win.View.Present(content, animate: false);
			Appear(win, reduced);
		}
		// Any new card resets the hold, so a burst of events keeps the card up until the last
		// one's time runs out.
		_hold.Stop();
		_hold.Interval = hold;
		_hold.Start();
	}

	// --------------------------------------------------------------- window --

	OverlayWindow EnsureWindow()
	{
		if (_window != null) return _window;
		_window = new OverlayWindow(Want().Blur);
		ApplyMaterial(_window);
		return _window;
	}

	void CloseWindow()
	{
		StopAnim();
		_hold.Stop();
		_phase = Phase.Hidden;
		_blurFailed = false;
		var w = _window;
		_window = null;
		// Close failures are swallowed; state is already reset above, so the next EnsureWindow
		// starts fresh.
		try { w?.Close(); } catch { }
	}

	Glass Want() => OverlayPalette.GlassFor(_opacityLevel,
		!_blurFailed && OverlayNative.TransparencyEffectsOn());

	void ApplyMaterial(OverlayWindow w)
	{
		var m = Want();
		w.SetBlur(m.Blur);
		// Asking is not getting: if the visible window did not end up with
		// acrylic, stop asking for it and use the clear material instead.
		if (m.Blur && w.IsVisible && !w.Acrylic)
		{
			_blurFailed = true;
			m = Want();
			w.SetBlur(false);
		}
		w.View.SetMaterial(m);
		w.View.Margin = new Thickness(w.MarginDip);
	}

	// Centred horizontally on the monitor, a little below its top edge.
	(int X, int Y) Place(OverlayWindow w)
	{
		var logicalWidth = OverlayView.CardWidth;
		var marginDip = w.MarginDip;
		// Width in physical pixels: with no blur margin 40 at scale 1.5, (520 + 80) × 1.5 = 900.
		var width = (int)Math.Round((logicalWidth + 2 * marginDip) * _scale);
		var x = _mon.X + (_mon.W - width) / 2;
		// Shifted up by the shadow margin so the card itself, not the window, sits at 9% of the
		// height.
		var y = _mon.Y + (int)Math.Round(_mon.H * TopFraction) - (int)Math.Round(marginDip * _scale);
		return (x, y);
	}

	/// One window, one scale: its corner clip was cut for one display scale,
	/// so a change closes and reopens it.
	OverlayWindow WindowFor(double scale)
	{
		var w = EnsureWindow();
		// Only over a hidden one.
		if (_phase == Phase.Hidden && w.ClipScale is { } s && Math.Abs(s - scale) > 0.01)
		{
			CloseWindow();
			w = EnsureWindow();
		}
		return w;
	}

	void Appear(OverlayWindow w, bool reduced)
	{
		var slide = reduced ? 0 : (int)Math.Round(SlideDip * _scale);
		var wasClosing = _phase == Phase.Exiting; // overtaken mid-fade: continue, don't restart
		// Resuming an exit starts from the current alpha and position so the card does not flash.
		var from = wasClosing ? _alpha : (byte)0;
		StopAnim();
		if (!w.IsVisible)
		{
			// Zero alpha before Show so the first composited frame is invisible.
			OverlayNative.SetAlpha(w.Hwnd, 0);
			// The corner radius is set once, for the scale the window is first shown at.
			if (w.ClipScale is null)
			{
				// A process-wide platform option, taken once per window; a different scale later
				// gets a new window.
				Win32Options.WinUICompositionBackdropCornerRadius = (float)(20 * _scale);
				w.ClipScale = _scale;
			}
			ApplyMaterial(w);
			var p = Place(w);
			w.Position = new PixelPoint(p.X, p.Y - slide);
			w.Show();
			OverlayNative.ApplyStyles(w.Hwnd);
			ApplyMaterial(w); // re-assert after Avalonia's internal styling passes
		}
		else ApplyMaterial(w);

		var target = Place(w);
		_finalY = target.Y;
		int x = target.X, startY = wasClosing ? _y : _finalY - slide;
		OverlayNative.SetAlpha(w.Hwnd, from);
		// Topmost is re-asserted on each appear, as other windows may have risen above it
		// meanwhile.
		MoveTo(w, x, startY, topmost: true);
		_phase = Phase.Entering;

		var ms = reduced ? ReducedFadeMs : EnterMs;
		// Fading waits for the first real frame so the start of the tween is not lost behind
		// composition.
		WhenOnScreen(w, () => Animate(ms, e =>
		{
			SetAlpha((byte)Math.Round(from + (255 - from) * e));
			MoveTo(w, x, (int)Math.Round(startY + (_finalY - startY) * e));
		}, () =>
		{
			_phase = Phase.Shown;
			(w.View.Current as IOverlayCard)?.Reveal();
		}));
	}

	/// Starts `start` at the first animation frame after a composition commit,
	/// falling back to a plain delay if that never happens.
	void WhenOnScreen(OverlayWindow w, Action start)
	{
		var id = ++_anim;
		var started = false;
		void Go()
		{
			// Both the frame path and the 600 ms fallback call Go; the flag and id let only the
			// first one run, and neither runs if a newer animation began.
			if (started || id != _anim) return;
			started = true;
			start();
		}
		var compositor = Avalonia.Rendering.Composition.ElementComposition
			.GetElementVisual(w)?.Compositor;
		if (compositor == null) { Go(); return; }
		// Back on the UI thread before asking for the frame.
		_ = compositor.RequestCompositionBatchCommitAsync().Rendered.ContinueWith(_ =>
			Avalonia.Threading.Dispatcher.UIThread.Post(
				() => w.RequestAnimationFrame(_ => Go())),
			TaskScheduler.Default);
		// Fallback for when the commit or frame never arrives.
		DispatcherTimer.RunOnce(Go, TimeSpan.FromMilliseconds(600));
	}

	/// Dips the card out, swaps the material behind it and brings it back in.
	void Restyle(OverlayWindow w)
	{
		var reduced = Motion.Reduced;

		void Swap()
		{
			StopAnim();
			// Also bumps the generation, so nothing from the dip-out continues behind the swap.
			SetAlpha(0); // swap behind the dip; the card stays invisible until it returns
			ApplyMaterial(w);
			// Give the restyled surface two frames before the card comes back in.
			w.RequestAnimationFrame(_ => w.RequestAnimationFrame(_ =>
			{
				// The window may have been closed, or a transition may be under
				// way — neither restores this card.
				if (!ReferenceEquals(_window, w) || _phase != Phase.Shown) return;
				var p = Place(w);
				_finalY = p.Y;
				MoveTo(w, p.X, p.Y);
				if (reduced) { SetAlpha(255); return; }
				Animate(DipInMs, e => SetAlpha((byte)Math.Round(255 * e)), () => { });
			}));
		}

		if (reduced) { Swap(); return; }

		// Swap runs as the done step, after the card has faded to zero.
		Animate(DipOutMs, e => SetAlpha((byte)Math.Round(255 * (1 - e))), Swap);
	}

	// ----------------------------------------------------------------- exit --

	void Hide()
	{
		if (_simShowing)
		{
			_hold.Stop();
			_inSim?.Hide();
			_simShowing = false;
			_showingLandingT = null;
			return;
		}
		var w = _window;
		// Nothing on screen; a disabled overlay still drops its window here.
		if (w == null || _phase == Phase.Hidden)
		{
			if (!_enabled) CloseWindow();
			return;
		}
		_hold.Stop();
		var from = _alpha;
		int x = _x, fromY = _y;
		// Exit rises from the resting position, not the current one.
		int toY = Motion.Reduced ? fromY : _finalY - (int)Math.Round(RiseDip * _scale);
		_phase = Phase.Exiting;
		Animate(Motion.Reduced ? ReducedFadeMs : ExitMs, e =>
		{
			SetAlpha((byte)Math.Round(from * (1 - e)));
			MoveTo(w, x, (int)Math.Round(fromY + (toY - fromY) * e));
		}, () =>
		{
			StopAnim();
			SetAlpha(0);
			w.Hide();
			w.View.Clear();
			_phase = Phase.Hidden;
			_showingLandingT = null;
			// SetEnabled(false) during a transition defers the close to here.
			if (!_enabled) CloseWindow();
		});
	}

	// ------------------------------------------------------------- animation --

	void SetAlpha(byte a)
	{
		_alpha = a;
		if (_window != null) OverlayNative.SetAlpha(_window.Hwnd, a);
	}

	void MoveTo(OverlayWindow w, int x, int y, bool topmost = false)
	{
		_x = x;
		_y = y;
		if (topmost) OverlayNative.MoveTopmost(w.Hwnd, x, y);
		else OverlayNative.Move(w.Hwnd, x, y);
	}

	/// Runs on the window's animation frames, not a wall-clock timer, with a
	/// timer fallback if the frames never arrive.
	void Animate(int ms, Action<double> step, Action done)
	{
		var id = ++_anim;
		var w = _window;
		var sw = Stopwatch.StartNew();

		// Step 0 runs synchronously so the first state is applied before any frame.
		step(0);
		if (w == null) { Finish(); return; }

		void Frame(TimeSpan _)
		{
			if (id != _anim) return;
			var t = Math.Min(1d, sw.Elapsed.TotalMilliseconds / ms);
			step(EaseOut.Ease(t));
			if (t < 1) w.RequestAnimationFrame(Frame);
			else Finish();
		}

		w.RequestAnimationFrame(Frame);
		// Fallback a little past the duration in case frames stop, such as when the window is
		// hidden.
		DispatcherTimer.RunOnce(() => { if (id == _anim) Finish(); },
		                        TimeSpan.FromMilliseconds(ms + 250));

		void Finish()
		{
			if (id != _anim) return;
			// Bumped before done so a done that starts a new animation is not cancelled by this
			// one's leftovers.
			_anim++;
			step(1);
			done();
		}
	}

	void StopAnim() => _anim++;
}

/// Topmost, click-through host that is shown without taking focus, so the sim
/// window underneath keeps it.
internal sealed class OverlayWindow : Window
{
	/// The shadow's margin around the card, in DIPs.
	public const double ShadowDip = 40;

	public OverlayView View { get; }

	public OverlayWindow(bool blur)
	{
		Title = "Flight Tracker";
		WindowDecorations = WindowDecorations.None;
		Background = Avalonia.Media.Brushes.Transparent;
		SetBlur(blur);
		Topmost = true;
		ShowInTaskbar = false;
		ShowActivated = false;
		CanResize = false;
		Focusable = false;
		SizeToContent = SizeToContent.WidthAndHeight;
		WindowStartupLocation = WindowStartupLocation.Manual;

		View = new OverlayView { IsHitTestVisible = false };
		Content = View;

		// Applied at construction while alpha is still zero; Appear applies styles again after
		// Show.
		OverlayNative.ApplyStyles(Hwnd);
		OverlayNative.SetAlpha(Hwnd, 0);
	}

	public IntPtr Hwnd => TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

	public bool BlurMode { get; private set; }
	/// The monitor scale the corner clip was cut for; null until first shown.
	public double? ClipScale { get; set; }

	// Whether the host actually composited acrylic, not merely whether it was asked for.
	public bool Acrylic => ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur;

	public void SetBlur(bool on)
	{
		// The early return requires a hint already set, so the first call from the constructor
		// always writes one.
		if (on == BlurMode && TransparencyLevelHint.Count > 0) return;
		BlurMode = on;
		TransparencyLevelHint = on
			? [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Transparent]
			: [WindowTransparencyLevel.Transparent];
		// Without blur, keep the host backdrop out of it.
		if (!on) OverlayNative.UseHostBackdrop(Hwnd, false);
	}

	/// The window is larger than the card by this much, on every side; the card
	/// is margined back in by the same amount so it never moves. On the blur
	/// path it is zero.
	public double MarginDip => BlurMode ? 0 : ShadowDip;
}
