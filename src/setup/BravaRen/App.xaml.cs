/*
 * Picks one of three start modes from the command line: a silent install that hands back the
 * engine's exit code, a screenshot mode that renders the window off-screen to a PNG and quits, or
 * the normal interactive window. A silent switch wins over every other argument. Otherwise
 * --no-elevate goes into a static flag on Engine that later engine starts read, --boxes goes into
 * a static field, and --shot, if present, takes over before the normal window is built.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BravaRen
{
    public partial class App : Application
    {
        /// <summary>
        /// Two-character preset where each character is '1' for true and anything else for false;
        /// any other length is ignored.
        /// </summary>
        static string MainWindowBoxes;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var args = e.Args;

            // Silent mode returns before --no-elevate and --boxes are read, and the whole argument
            // array goes to the engine as it is.
            if (args.Any(a => a.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)
                           || a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)))
            {
                // do not draw a landing page or an empty window
                // Shutdown passes on the engine's exit code to whoever waits on this exe
                Shutdown(Engine.RunSilent(args));
                return;
            }

            Engine.NoElevate = args.Contains("--no-elevate");

            var boxes = Array.IndexOf(args, "--boxes");
            // The bound check skips a --boxes that is the last argument, since it has no value
            // after it.
            if (boxes >= 0 && boxes + 1 < args.Length)
            {
                MainWindowBoxes = args[boxes + 1];
            }

            var shot = Array.IndexOf(args, "--shot");
            if (shot >= 0)
            {
                // Screenshot mode takes its box states from --desktop-box and --autostart-box, so
                // the --boxes value read above is not applied to it.
                Shot(args, shot);
                return;
            }

            var window = new MainWindow(null, true);

            // the --boxes preset has to be set before the window is shown
            if (MainWindowBoxes != null && MainWindowBoxes.Length == 2)
            {
                // For example "10" gives true for the first box and false for the second.
                window.PresetBoxes(MainWindowBoxes[0] == '1', MainWindowBoxes[1] == '1');
            }

            MainWindow = window;
            window.Show();
        }

        /// <summary>
        /// Renders one page of the window to a PNG and quits.
        ///
        /// --light or --dark fixes the theme. progress is 0..1 and
        /// defaults to 0.42, scale defaults to 2.
        /// </summary>
        void Shot(string[] args, int at)
        {
            // --shot must be followed by a stage name and an output path. The stage is parsed
            // ignoring case, and "permission" is accepted as a short name for NeedsPermission.
            var stage = (Stage)Enum.Parse(typeof(Stage), args[at + 1] == "permission" ? "NeedsPermission" : args[at + 1], true);
            var output = args[at + 2];

            string Arg(string name, string fallback)
            {
                // Uses the first occurrence of the name; a name that is missing or is the last
                // argument yields the fallback.
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }

            bool? BoolArg(string name)
            {
                var value = Arg(name, "");
                // "1" gives true, "0" gives false, and anything else, including a missing option,
                // gives null.
                return value == "1" ? true : value == "0" ? false : default(bool?);
            }

            // If both --light and --dark are given, --light wins; with neither, the theme is left
            // null.
            bool? light = args.Contains("--light") ? true : args.Contains("--dark") ? false : default(bool?);

            // The invariant culture makes "0.42" parse the same on systems that use a decimal
            // comma.
            var progress = double.Parse(Arg("--progress", "0.42"), CultureInfo.InvariantCulture);
            var scale = double.Parse(Arg("--scale", "2"), CultureInfo.InvariantCulture);

            // At -20000 and not activated or shown in the taskbar, the window still renders but is
            // not seen.
            var window = new MainWindow(light, false)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                ShowInTaskbar = false
            };
            MainWindow = window;

            window.ContentRendered += (s, e) =>
            {
                // after the first frame has rendered
                window.ForShot(stage, progress,
                    Arg("--existing", "none"),
                    Arg("--reason", "generic"),
                    Arg("--desktop", "1") == "1",
                    BoolArg("--desktop-box"),
                    BoolArg("--autostart-box"));

                // Layout is refreshed after ForShot changes the page, so ActualWidth and
                // ActualHeight match what gets rendered.
                window.UpdateLayout();
                var surface = window.Root;
                // For example, with scale 2 a 600x400 root gives a 1200x800 bitmap at 192 DPI,
                // keeping the layout sharp at twice the size.
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Round(surface.ActualWidth * scale),
                    (int)Math.Round(surface.ActualHeight * scale),
                    96 * scale, 96 * scale, PixelFormats.Pbgra32);
                bitmap.Render(surface);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // Creates the output's parent folder first, so a path into a folder that does not
                // exist yet still works.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                using (var file = File.Create(output)) encoder.Save(file);

                window.Close();
            };

            window.Show();
        }
    }
}
