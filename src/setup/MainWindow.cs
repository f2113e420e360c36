/*
 * A single window that drives an installer through a fixed set of stages: Welcome, Installing,
 * Done, NeedsPermission and Failed. Go switches the texts, artwork and buttons for a stage, and
 * OnPrimary and OnSecondary decide what each button does from the current stage. Install starts
 * the Engine process, waits for it off the UI thread and then picks the next stage from the exit
 * code. While it runs, a render-priority timer polls the engine's progress and eases the bar
 * toward a target that only ever rises. ForShot reuses the same stage code for screenshots without
 * starting any process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BravaRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened by OnTerms from the legal link, and SupportUrl by the secondary button, but only
        /// on the Failed stage.
        /// </summary>
        const string TermsUrl = "https://vendor.example/legal/offer";
        const string SupportUrl = "https://t.me/example_support_bot";

        /// <summary>
        /// Each entry is the centre position, size, shape (four-point star or round dot), base
        /// opacity and full twinkle period in seconds of one decoration drawn by BuildStars.
        /// </summary>
        static readonly (double x, double y, double size, bool star, double opacity, double cycle)[] Sky =
            new (double, double, double, bool, double, double)[]
            {
                (34, 52, 3.0, false, .7, 4.2),
                (88, 128, 9.0, true, .8, 5.6),
                (52, 236, 2.4, false, .5, 3.4),
                (22, 168, 1.8, false, .45, 6.4),
                (366, 132, 2.8, false, .65, 4.8),
                (398, 214, 8.0, true, .7, 6.9),
                (296, 46, 2.0, false, .45, 3.9),
                (412, 282, 2.2, false, .4, 5.1),
            };

        /// <summary>
        /// Set once in the constructor; chooses the light or dark artwork, star colour and theme.
        /// </summary>
        readonly bool _light;
        readonly Texts _t;
        /// <summary>
        /// True only when the caller allows motion and the system has client-area animation on;
        /// every looping or fading animation checks it first.
        /// </summary>
        readonly bool _motion;
        readonly Engine _engine = new Engine();

        /// <summary>
        /// Whether a copy was already installed, which picks the welcome texts and the button
        /// label; it becomes Same after a successful install.
        /// </summary>
        Existing _existing;
        Stage _stage;
        /// <summary>
        /// _target is where the progress bar is heading and _shown is what is drawn; the ticker
        /// moves _shown toward _target a little on each frame.
        /// </summary>
        double _target, _shown;
        /// <summary>
        /// _processStarted gates progress polling, _finished marks a zero exit code, and _shot
        /// marks the screenshot mode set by ForShot.
        /// </summary>
        bool _processStarted, _finished, _shot;
        DateTime _startedAt;
        DispatcherTimer _ticker;
        Engine.Failure _failure = Engine.Failure.None;
        /// <summary>
        /// Captured during Install and read by OpenApp to build the launch arguments.
        /// </summary>
        bool _wasUpdate, _vpnWasOn;
        readonly TranslateTransform _panelMove = new TranslateTransform();

        /// <summary>
        /// Tells which of the two stacked art images is currently visible, so SetArt knows which
        /// one to fade in next.
        /// </summary>
        bool _artOnA = true;
        /// <summary>
        /// Filled by Engine.EnoughSpace and shown in the disk failure subtitle; "C" is what it
        /// holds until the first check.
        /// </summary>
        string _drive = "C";

        // Whether the rendering harness shows a desktop icon as created.
        bool _shotDesktop = true;

        /// <summary>
        /// Expose the localized minimize and close strings as public properties of the window.
        /// </summary>
        public string MinTip => _t.Minimize;
        public string CloseTip => _t.Close;

        public MainWindow(bool? light = null, bool motion = true)
        {
            // A null argument falls back to the system app theme.
            _light = light ?? Theme.SystemUsesLightApps();
            _t = Texts.For(System.Globalization.CultureInfo.CurrentUICulture);

            _motion = motion && SystemParameters.ClientAreaAnimation;

            // Applied before InitializeComponent, so the theme resources are already in the
            // window's dictionary when the markup loads.
            Theme.Apply(Resources, _light);
            InitializeComponent();

            Panel.RenderTransform = _panelMove;
            LegalText.Text = _t.TermsLead;
            LegalLinkText.Text = _t.TermsLink;

            BuildWordmark();
            BuildStars();

            // Before Windows 11 the window gets no system border, so draw one.
            if (Environment.OSVersion.Version.Build < 22000)
                Frame.BorderThickness = new Thickness(1);

            // Tell a fresh install from an update or a reinstall.
            var found = Engine.Installed().Installed;
            // A null installed version means a fresh install; an older one means an update; an
            // equal or newer one counts as a reinstall.
            _existing = found is null ? Existing.No
                : found < Engine.Version ? Existing.Older : Existing.Same;

            DesktopIcon.Content = _t.DesktopIcon;
            AutoStart.Content = _t.AutoStart;
            // The desktop box starts ticked on a fresh install, otherwise only when a desktop
            // shortcut already exists.
            DesktopIcon.IsChecked = _existing == Existing.No || Shortcuts.OnDesktop();
            AutoStart.IsChecked = Shortcuts.AtStartup();

            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                // DragMove throws InvalidOperationException when the button is no longer down by
                // the time it runs; that case is ignored.
                try { DragMove(); } catch (InvalidOperationException) { }
            };
            PreviewKeyDown += (_, e) =>
            {
                // Escape closes on every stage except Installing, matching the Closing guard
                // below.
                if (e.Key == Key.Escape && _stage != Stage.Installing) Close();
            };

            SourceInitialized += (_, _) => Theme.Decorate(this, _light);

            // The window stays open while the install runs, except in a shot.
            Closing += (_, e) =>
            {
                // Once the process has exited successfully (_finished), or in screenshot mode,
                // closing goes through even while the stage is still Installing.
                if (_stage == Stage.Installing && !_finished && !_shot) e.Cancel = true;
            };
            // Cleanup runs once the window is really closed, however it was closed.
            Closed += (_, _) => _engine.Cleanup();

            // The first stage is shown without animation because the window is not on screen yet.
            Go(Stage.Welcome, animate: false);
            _engine.Prepare();
        }

        // Outlines rather than a glyph: the banner face is not guaranteed on
        // the machine, so the wordmark has to draw directly.
        void BuildWordmark()
        {
            // The wordmark outline is parsed from inline path data; the separate dot element is
            // sized and placed next to it on the same canvas.
            WordmarkPath.Data = Geometry.Parse("F1 M 27.17,77.37 Q 18.99,77.37 12.88,74.27 Q 6.77,71.17 3.38,65.35 Q 0,59.54 0,51.61 Q 0,45.65 1.91,40.9 Q 3.82,36.16 7.4,32.77 Q 10.99,29.39 16.01,27.64 Q 21.02,25.89 27.17,25.89 Q 35.41,25.89 41.48,28.99 Q 47.56,32.09 50.95,37.86 Q 54.34,43.62 54.34,51.61 Q 54.34,57.58 52.43,62.34 Q 50.52,67.1 46.93,70.49 Q 43.34,73.87 38.33,75.62 Q 33.31,77.37 27.17,77.37 Z M 27.17,64.23 Q 29.91,64.23 31.97,62.91 Q 34.04,61.59 35.24,58.8 Q 36.44,56.02 36.44,51.61 Q 36.44,44.95 33.84,41.99 Q 31.23,39.03 27.17,39.03 Q 24.49,39.03 22.39,40.34 Q 20.29,41.64 19.09,44.39 Q 17.9,47.14 17.9,51.61 Q 17.9,58.24 20.5,61.23 Q 23.1,64.23 27.17,64.23 Z M 80.74,77.37 Q 76.25,77.37 71.73,76.69 Q 67.22,76.01 63.48,74.39 Q 60.99,73.39 59.92,71.66 Q 58.86,69.92 58.91,68.03 Q 58.97,66.14 60.01,64.59 Q 61.05,63.05 62.82,62.4 Q 64.58,61.75 66.82,62.55 Q 70.95,64.07 74.32,64.72 Q 77.69,65.37 80.77,65.37 Q 84.49,65.37 86.1,64.3 Q 87.72,63.22 87.72,61.55 Q 87.72,60.01 86.65,59.24 Q 85.58,58.47 83.69,58.19 L 72.6,56.35 Q 66.4,55.28 62.99,51.8 Q 59.59,48.33 59.59,42.71 Q 59.59,37.52 62.52,33.77 Q 65.46,30.01 70.64,27.95 Q 75.82,25.89 82.49,25.89 Q 87.02,25.89 90.71,26.59 Q 94.4,27.28 97.94,28.9 Q 100.08,29.83 100.98,31.51 Q 101.88,33.19 101.67,35.09 Q 101.47,36.98 100.41,38.51 Q 99.35,40.04 97.55,40.61 Q 95.76,41.17 93.42,40.31 Q 90.13,39.03 87.56,38.46 Q 85,37.89 82.78,37.89 Q 78.65,37.89 76.97,38.98 Q 75.29,40.07 75.29,41.79 Q 75.29,42.99 76.21,43.88 Q 77.13,44.77 79.01,45.08 L 90.1,46.92 Q 96.53,47.99 99.98,51.32 Q 103.42,54.64 103.42,60.36 Q 103.42,68.43 97.21,72.9 Q 91,77.37 80.74,77.37 Z M 118.13,77.17 Q 113.85,77.17 111.55,74.85 Q 109.25,72.53 109.25,68.15 L 109.25,13.79 Q 109.25,9.42 111.55,7.11 Q 113.85,4.81 118.13,4.81 Q 122.41,4.81 124.73,7.11 Q 127.05,9.42 127.05,13.79 L 127.05,35.61 L 125.52,35.61 Q 127.91,30.95 132.37,28.42 Q 136.83,25.89 142.47,25.89 Q 148.37,25.89 152.17,28.19 Q 155.97,30.48 157.87,35.19 Q 159.77,39.9 159.77,47.14 L 159.77,68.15 Q 159.77,72.53 157.47,74.85 Q 155.17,77.17 150.89,77.17 Q 146.62,77.17 144.29,74.85 Q 141.97,72.53 141.97,68.15 L 141.97,47.87 Q 141.97,43.38 140.43,41.45 Q 138.89,39.52 135.86,39.52 Q 131.89,39.52 129.47,42.08 Q 127.05,44.64 127.05,48.93 L 127.05,68.15 Q 127.05,77.17 118.13,77.17 Z M 177.33,77.13 Q 173.05,77.13 170.75,74.63 Q 168.45,72.13 168.45,67.46 L 168.45,35.8 Q 168.45,31.1 170.75,28.61 Q 173.05,26.13 177.33,26.13 Q 181.61,26.13 183.93,28.61 Q 186.25,31.1 186.25,35.8 L 186.25,67.46 Q 186.25,72.13 183.98,74.63 Q 181.71,77.13 177.33,77.13 Z");
            WordmarkDot.Width = WordmarkDot.Height = 20.96;
            Canvas.SetLeft(WordmarkDot, 166.85000000000002);
            Canvas.SetTop(WordmarkDot, 0);
        }

        void BuildStars()
        {
            // Faint in both schemes, warm rather than white.
            var color = _light ? Color.FromRgb(211, 168, 106) : Color.FromRgb(229, 223, 211);
            // The brush and star geometry are frozen, so every decoration shares the same
            // immutable objects.
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            var star = Geometry.Parse("M0,-1 C0.1,-0.1 0.1,-0.1 1,0 C0.1,0.1 0.1,0.1 0,1 C-0.1,0.1 -0.1,0.1 -1,0 C-0.1,-0.1 -0.1,-0.1 0,-1 Z");
            star.Freeze();

            // A fixed seed, so the twinkling starts the same way every time.
            var rnd = new Random(7);

            foreach (var (x, y, d, isStar, opacity, cycle) in Sky)
            {
                FrameworkElement dot;
                if (isStar)
                    dot = new Path { Data = star, Fill = brush, Stretch = Stretch.Fill, Width = d, Height = d };
                else
                    dot = new Ellipse { Fill = brush, Width = d, Height = d };

                // In the light scheme each opacity is reduced by 15%, so 0.8 becomes 0.68.
                var baseOpacity = _light ? opacity * 0.85 : opacity;
                dot.Opacity = baseOpacity;
                // Positions are centres, so the element is shifted back by half its size; a 9-unit
                // star at (88, 128) lands at left 83.5, top 123.5.
                Canvas.SetLeft(dot, x - d / 2);
                Canvas.SetTop(dot, y - d / 2);
                Stars.Children.Add(dot);

                // Each element fades to 30% of its base opacity over half its cycle and back, so a
                // 5.6 s cycle gives 2.8 s each way, with a random start delay within one cycle.
                if (_motion)
                    dot.BeginAnimation(OpacityProperty, new DoubleAnimation(baseOpacity, baseOpacity * 0.3,
                        TimeSpan.FromSeconds(cycle / 2d))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(rnd.NextDouble() * cycle),
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    });
            }
        }

        void Go(Stage stage, bool animate = true)
        {
            // The stage is stored first, because the Closing and Escape handlers and the buttons
            // read it.
            _stage = stage;
            var art = false;
            var welcome = false;

            switch (stage)
            {
                case Stage.Welcome:
                    // On Welcome only the wordmark shows, so TitleText is left unchanged and
                    // hidden by the art flag below.
                    SetArt("welcome", animate);
                    art = true;
                    Subtitle.Text = _existing == Existing.No ? _t.WelcomeFresh
                        : _existing == Existing.Older ? _t.WelcomeUpdate : _t.WelcomeReinstall;
                    Primary.Content = _existing == Existing.No ? _t.Install
                        : _existing == Existing.Older ? _t.Update : _t.Reinstall;
                    ShowAction(button: true, legal: true, animate: animate);
                    welcome = true;
                    break;

                case Stage.Installing:
                    SetArt("installing", animate);
                    TitleText.Text = _t.InstallingTitle;
                    Subtitle.Text = _t.WaitingPermission;
                    ShowAction(button: false, legal: false, animate: animate);
                    break;

                case Stage.Done:
                    SetArt("done", animate);
                    TitleText.Text = _t.DoneTitle;
                    // In screenshot mode the shot's desktop flag chooses the text; otherwise it
                    // depends on whether a desktop shortcut actually exists.
                    Subtitle.Text = _shot ? (_shotDesktop ? _t.DoneSub : _t.DoneSubStartOnly)
                        : Shortcuts.OnDesktop() ? _t.DoneSub : _t.DoneSubStartOnly;
                    Primary.Content = _t.Open;
                    ShowAction(button: true, legal: false, secondary: _t.Close, animate: animate);
                    break;

                case Stage.NeedsPermission:
                    SetArt("welcome", animate);
                    TitleText.Text = _t.PermissionTitle;
                    Subtitle.Text = _t.PermissionSub;
                    Primary.Content = _t.Install;
                    ShowAction(button: true, legal: false, secondary: _t.Close, animate: animate);
                    break;

                case Stage.Failed:
                    SetArt("error", animate);
                    // Busy and Disk get their own title and subtitle; any other failure uses the
                    // generic pair, and the disk text names the drive from _drive.
                    TitleText.Text = _failure == Engine.Failure.Busy ? _t.BusyTitle
                        : _failure == Engine.Failure.Disk ? _t.DiskTitle : _t.FailedTitle;
                    Subtitle.Text = _failure == Engine.Failure.Busy ? _t.BusySub
                        : _failure == Engine.Failure.Disk ? _t.DiskSub(_drive) : _t.FailedSub;
                    Primary.Content = _t.Retry;
                    ShowAction(button: true, legal: false, secondary: _t.Support, animate: animate);
                    break;
            }

            Options.Visibility = welcome ? Visibility.Visible : Visibility.Collapsed;
            Wordmark.Visibility = art ? Visibility.Visible : Visibility.Collapsed;
            TitleText.Visibility = art ? Visibility.Collapsed : Visibility.Visible;
            // Hidden rather than Collapsed, so the chrome keeps its space in the layout while the
            // install runs.
            Chrome.Visibility = stage == Stage.Installing ? Visibility.Hidden : Visibility.Visible;

            // The Installing stage never fades the panel in and takes no focus, since it has no
            // button to focus.
            if (animate && stage != Stage.Installing) FadeInPanel();
            if (stage != Stage.Installing) Primary.Focus();
        }

        /// <summary>
        /// Switches the action area between the primary button and the progress box, and shows the
        /// legal line and the secondary button only when asked.
        /// </summary>
        void ShowAction(bool button, bool legal, string secondary = null, bool animate = false)
        {
            UIElement hide, show;
            if (button) { show = Primary; hide = ProgressBox; }
            else { show = ProgressBox; hide = Primary; }

            show.Visibility = Visibility.Visible;

            // Cross-fades only when the outgoing element is actually visible; the fade's Completed
            // handler collapses it once it reaches zero.
            if (animate && _motion && hide.Visibility == Visibility.Visible)
            {
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                fade.Completed += (_, _) => hide.Visibility = Visibility.Collapsed;
                hide.BeginAnimation(OpacityProperty, fade);
                show.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    BeginTime = TimeSpan.FromMilliseconds(90),
                });
            }
            else
            {
                // Clearing the animations with null lets the local Opacity values set next take
                // effect instead of a running animation's value.
                hide.BeginAnimation(OpacityProperty, null);
                show.BeginAnimation(OpacityProperty, null);
                hide.Visibility = Visibility.Collapsed;
                show.Opacity = 1;
                hide.Opacity = 0;
            }

            Legal.Visibility = legal ? Visibility.Visible : Visibility.Collapsed;
            Secondary.Visibility = secondary is not null ? Visibility.Visible : Visibility.Collapsed;
            Secondary.Content = secondary;
        }

        // --- Artwork -------------------------------------------------------

        static BitmapImage Picture(string name, bool light)
        {
            // OnLoad caching reads the whole image at EndInit, and Freeze makes it immutable
            // before it is returned.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/assets/art/{name}-{(light ? "light" : "dark")}.png");
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        void SetArt(string name, bool animate)
        {
            var picture = Picture(name, _light);
            // If the visible layer already shows this picture, nothing is swapped and only the
            // idle motion is restarted.
            if (_artOnA ? ArtA.Source is BitmapImage cur && cur.UriSource == picture.UriSource
                        : ArtB.Source is BitmapImage cur2 && cur2.UriSource == picture.UriSource)
            {
                Idle(name);
                return;
            }

            var (show, hide) = _artOnA ? (ArtB, ArtA) : (ArtA, ArtB);

            if (!animate)
            {
                // Without animation the picture always goes on layer A, B is hidden, and both
                // layers' running fades are cleared.
                ArtA.Source = picture;
                ArtA.BeginAnimation(OpacityProperty, null);
                ArtB.BeginAnimation(OpacityProperty, null);
                ArtA.Opacity = 1;
                ArtB.Opacity = 0;
                _artOnA = true;
            }
            else
            {
                show.Source = picture;
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                var duration = TimeSpan.FromMilliseconds(380);
                show.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
                hide.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, duration) { EasingFunction = ease });
                // The flag flips only after the fade starts, so Idle below animates the layer that
                // is now coming in.
                _artOnA = !_artOnA;
            }

            Idle(name);
        }

        /// <summary>
        /// Clears the idle motion on both art layers, then, when motion is on, animates only the
        /// visible one: welcome breathes in scale, installing bobs up and down, and other pictures
        /// stay still.
        /// </summary>
        void Idle(string name)
        {
            // Stop whatever both layers were doing, then move only the shown one.
            foreach (var oldMove in new[] { ArtMoveA, ArtMoveB })
                oldMove.BeginAnimation(TranslateTransform.YProperty, null);
            foreach (var oldScale in new[] { ArtScaleA, ArtScaleB })
            {
                oldScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                oldScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }
            if (!_motion) return;

            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            var (scale, move) = _artOnA ? (ArtScaleA, ArtMoveA) : (ArtScaleB, ArtMoveB);

            if (name == "welcome")
            {
                // Grows by 1.4% over 3.2 s and back, forever.
                var breathe = new DoubleAnimation(1.0, 1.014, TimeSpan.FromSeconds(3.2))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease,
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
            }
            else if (name == "installing")
            {
                // Moves from 4 units up to 4 units down over 1.6 s and back, forever.
                move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(-4, 4, TimeSpan.FromSeconds(1.6))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = ease,
                    });
            }
        }

        /// <summary>
        /// Fades title and subtitle in and slides the panel up from 6 units below its place.
        /// </summary>
        void FadeInPanel()
        {
            if (!_motion) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            TitleText.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            Subtitle.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            _panelMove.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        }

        // --- Install -------------------------------------------------------

        async void Install()
        {
            // A Busy failure from the last attempt makes this attempt a retry for StartAsync; the
            // failure is then reset.
            var retry = _failure == Engine.Failure.Busy;
            _failure = Engine.Failure.None;

            // The disk check comes before any stage change, so a lack of space goes straight to
            // Failed with the drive name set.
            if (!Engine.EnoughSpace(out _drive))
            {
                _failure = Engine.Failure.Disk;
                Go(Stage.Failed);
                return;
            }

            // Captured before a success sets _existing to Same, so OpenApp still reports an update
            // afterwards.
            _wasUpdate = _existing != Existing.No;
            // Resetting both values and the flags lets a retry start the bar from zero.
            _target = _shown = 0;
            _processStarted = _finished = false;
            Go(Stage.Installing);
            SetProgress(0);
            StartTicker();

            Process process;
            try
            {
                // The desktop box value is passed to the engine; the startup box is applied here
                // only after success.
                process = await _engine.StartAsync(retry, DesktopIcon.IsChecked ?? false);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The elevation prompt being declined is a normal outcome.
                StopTicker();
                Go(Stage.NeedsPermission);
                return;
            }
            catch
            {
                // Any other start error is reported as a generic failure; the ticker is stopped
                // first so the bar stops moving.
                StopTicker();
                _failure = Engine.Failure.Generic;
                Go(Stage.Failed);
                return;
            }

            _processStarted = true;
            _startedAt = DateTime.UtcNow;
            Subtitle.Text = _t.InstallingSub;

            int exit;
            // Waiting runs on the thread pool so the window keeps painting; any error while
            // waiting counts as exit code -1 and goes to the failure branch.
            try { exit = await Task.Run(() => { process.WaitForExit(); return process.ExitCode; }); }
            catch { exit = -1; }

            if (exit == 0)
            {
                _finished = true;
                // The ticker is left running: it eases the bar to 1 and then moves on to Done or
                // opens the app.
                _target = 1;
                // A successful process always means a current version.
                _existing = Existing.Same;
                _vpnWasOn = _engine.VpnWasOn();

                // Bring the startup entry in line with the box.
                try
                {
                    // The startup entry is changed only when it differs from the box; an error
                    // here is ignored and the install still counts as done.
                    if ((AutoStart.IsChecked ?? false) != Shortcuts.AtStartup())
                        Shortcuts.SetStartup(AutoStart.IsChecked ?? false, Engine.AppExe());
                }
                catch (Exception) { }
            }
            else
            {
                StopTicker();
                // On a non-zero exit the engine decides which failure texts to show.
                _failure = _engine.Classify();
                Go(Stage.Failed);
            }
        }

        void StartTicker()
        {
            StopTicker();
            // About 60 ticks a second at render priority; the previous timer is stopped first, so
            // only one runs.
            _ticker = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };

            // The bar chases a target smoothly and never moves backwards.
            var lastRead = DateTime.MinValue;
            _ticker.Tick += (_, _) =>
            {
                if (_processStarted && !_finished)
                {
                    // Reading the progress five times a second is enough.
                    if ((DateTime.UtcNow - lastRead).TotalMilliseconds > 200)
                    {
                        lastRead = DateTime.UtcNow;
                        var read = _engine.Read();

                        var files = Engine.Files;
                        // With 100 expected files and 50 read, the target is 0.04 + 0.86 × 0.5 =
                        // 0.47; file progress stays between 0.04 and 0.90.
                        var fromCount = files > 0 ? 0.04 + 0.86 * Math.Min(1, (double)read.Files / files) : 0;
                        // Elapsed time reaches 0.85 after 40 s and stays there; after 20 s it
                        // gives 0.425.
                        var elapsed = Math.Min(0.85, (DateTime.UtcNow - _startedAt).TotalSeconds / 40 * 0.85);

                        // Without a file count, elapsed time stands in.
                        _target = Math.Max(_target, files > 0 ? fromCount : elapsed);

                        // The service only starts near the end.
                        if (read.Service) _target = Math.Max(_target, 0.93);
                    }
                }

                // Each tick closes 12% of the gap, at least 0.002, never past the target: from 0
                // toward 0.47 the first step is 0.0564.
                if (_target > _shown)
                    _shown = Math.Min(_target, _shown + Math.Max(0.002, (_target - _shown) * 0.12));
                SetProgress(_shown);
                // Near 1 after a zero exit, the ticker stops and a 350 ms one-shot timer picks the
                // next step, so the full bar stays visible briefly.
                if (_finished && _shown >= 0.999)
                {
                    StopTicker();

                    var pause = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                    pause.Tick += (_, _) =>
                    {
                        pause.Stop();

                        // With the VPN on before, go straight back into the
                        // app; otherwise confirm the install.
                        if (_vpnWasOn) OpenApp();
                        else Go(Stage.Done);
                    };
                    pause.Start();
                }
            };
            _ticker.Start();
        }

        void StopTicker()
        {
            _ticker?.Stop();
            _ticker = null;
        }

        void SetProgress(double value)
        {
            // Before layout the track has no width, so 320 is assumed.
            var width = Track.ActualWidth > 0 ? Track.ActualWidth : 320.0;
            // Any value above zero is at least 8 wide, so the bar is visible from the start; 0.5
            // on a 320-wide track gives 160 and "50%".
            Bar.Width = value <= 0 ? 0 : Math.Max(8, width * value);
            Percent.Text = Math.Round(value * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        // --- Events --------------------------------------------------------

        void OnPrimary(object sender, RoutedEventArgs e)
        {
            // Welcome, NeedsPermission and Failed all start an install; on Installing the button
            // is hidden and a click does nothing.
            switch (_stage)
            {
                case Stage.Welcome:
                case Stage.NeedsPermission:
                case Stage.Failed:
                    Install();
                    break;

                case Stage.Done:
                    OpenApp();
                    break;
            }
        }

        void OnSecondary(object sender, RoutedEventArgs e)
        {
            // Only the Failed stage uses the secondary button for support; on Done and
            // NeedsPermission it closes the window.
            if (_stage == Stage.Failed) OpenUrl(SupportUrl);
            else Close();
        }

        void OpenApp()
        {
            try
            {
                var exe = Engine.AppExe();
                // Either flag alone yields a leading or no space, which Trim removes, so the
                // arguments can be "--updated", "--resume-vpn", both, or empty.
                var args = (_wasUpdate ? "--updated" : "")
                           + (_vpnWasOn ? " --resume-vpn" : "");
                Process.Start(new ProcessStartInfo(exe, args.Trim())
                {
                    UseShellExecute = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                });
            }
            catch (Exception) { }

            // The window closes even when the launch failed.
            Close();
        }

        void OnTerms(object sender, RoutedEventArgs e) => OpenUrl(TermsUrl);

        static void OpenUrl(string url)
        {
            // Shell execution hands the address to the system's default handler; any error is
            // ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Overrides the box states chosen in the constructor.
        /// </summary>
        internal void PresetBoxes(bool desktop, bool autoStart)
        {
            DesktopIcon.IsChecked = desktop;
            AutoStart.IsChecked = autoStart;
        }

        /// <summary>
        /// Lets the rendering harness move to any stage without doing the work
        /// that reaches the machine. Not used by the installer itself.
        /// </summary>
        internal void ForShot(Stage stage, double progress, string existing, string reason = "generic",
            bool desktop = true, bool? desktopBox = null, bool? autoStartBox = null)
        {
            // Screenshot mode lets the window close during Installing and makes Done read
            // _shotDesktop instead of the real shortcuts.
            _shot = true;
            _shotDesktop = desktop;
            // Boxes captured with the shot override the defaults.
            if (desktopBox.HasValue) DesktopIcon.IsChecked = desktopBox.Value;
            if (autoStartBox.HasValue) AutoStart.IsChecked = autoStartBox.Value;
            // Unknown existing values mean a fresh install, and unknown reasons a generic failure.
            _existing = existing == "update" ? Existing.Older
                      : existing == "reinstall" ? Existing.Same : Existing.No;
            _failure = reason == "busy" ? Engine.Failure.Busy
                     : reason == "disk" ? Engine.Failure.Disk : Engine.Failure.Generic;
            // No animation, so the shot shows the stage in its final state at once.
            Go(stage, animate: false);

            if (stage == Stage.Installing)
            {
                // Lay out first, so the bar scales to the real width.
                if (progress > 0)
                    Subtitle.Text = _t.InstallingSub;
                // Forces a layout pass so Track.ActualWidth is real and SetProgress does not fall
                // back to 320.
                UpdateLayout();
                SetProgress(progress);
            }
        }
    }
}
