/*
 * Describes the Grasshopper 2 plugin and, while being constructed, loads its embedded icon and
 * checks which .NET runtime Rhino is using. When that runtime is .NET Framework, or .NET Core
 * below major version 8, a modal warning is shown unless a flag file sits beside the assembly. If
 * the user picks the dialog's "Do Not Show Again" button, ShowWarningDialog returns true and the
 * constructor calls WriteSuppressFile to create that flag file, so later loads skip the warning.
 */
using Eto.Forms;

namespace ZENTANOR.GH2;

///<summary> Grasshopper assembly plugin.</summary>
public sealed class ZENTANOR_GH2PluginInfo : Plugin {
    /// <summary>
    /// Reads a single attribute of type T from this plugin's own assembly, or null if the assembly
    /// has none.
    /// </summary>
    private static T? GetAttribute<T>() where T : Attribute =>
        typeof(ZENTANOR_GH2PluginInfo).Assembly.GetCustomAttribute<T>();

    public ZENTANOR_GH2PluginInfo() {
        try {
            Icon = Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(new[] {
                Eto.Drawing.Bitmap
                    .FromResource("ZENTANOR.GH2.Resources.kukaprc_core.png",
                        typeof(ZENTANOR_GH2PluginInfo))
            });
        } catch {
            // If the resource is missing or the bitmap fails to load, the plugin is left without
            // an icon instead of failing construction.
            Icon = null;
        }
        
        var runtimeDescription = RuntimeInformation.FrameworkDescription;
        var runtimeMajorVersion = Environment.Version.Major;
        // The comparison ignores case, so any framework description beginning with ".NET
        // Framework" counts as the old runtime.
        var isNetFramework = runtimeDescription.StartsWith(".NET Framework", StringComparison.OrdinalIgnoreCase);
        // For example, a major version of 7 on a non-Framework runtime gives true, and 8 gives
        // false, so the warning is skipped on 8 or later.
        var isOldCore = !isNetFramework && runtimeMajorVersion < 8; // e.g. NETCore 7

        if (isNetFramework || isOldCore) {
            // Path beside the assembly
            var directory    = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var suppressFile = Path.Combine(directory, ".zentanor_suppress_framework_warning");

            // Only the file's existence is checked; its contents are never read.
            if (!File.Exists(suppressFile)) {
                // ------------------------------------------------------------------
                // Build message text
                // ------------------------------------------------------------------
                var runtimeDesc = isNetFramework
                    ? $".NET Framework ({runtimeDescription})"
                    : $".NET Core {runtimeMajorVersion} ({runtimeDescription})";

                var message =
                    $@"Rhino is currently running on: {runtimeDesc}

ZENTANOR (Parametric Robot Control) requires .NET Core 8 or later.

To switch the runtime, run the following command in the Rhino command line:

    SetDotNetRuntime

Then select ""NETCore"" and restart Rhino.
Alternatively, use:
    _SetDotNetRuntime Runtime=NETCore

After changing the runtime, please restart Rhino.";

                // ------------------------------------------------------------------
                // Show dialog (via helper)
                // ------------------------------------------------------------------
                var suppress =
                    ShowWarningDialog("ZENTANOR – .NET Framework Warning",
                        message,
                        new Eto.Drawing.Size(500, 100));

                // If the user checked “Do Not Show Again”, create the flag file
                if (suppress)
                    WriteSuppressFile(suppressFile,
                        $"Runtime: {runtimeDescription}");
            }
        }


    }

    /// <summary>
    /// ShowModal blocks until the window closes, and only the "Do Not Show Again" handler sets the
    /// captured flag. So OK, or closing the window any other way, returns false.
    /// </summary>
    private static bool ShowWarningDialog(string title, string message, Eto.Drawing.Size size) {
        var dialog = new Dialog {
            Title = title,
            MinimumSize = size,
            Padding = new Padding(20),
            Resizable = false
        };

        var label = new Label {
            Text = message,
            Wrap = WrapMode.Word,
        };

        var okButton = new Button { Text = "OK" };
        var dontShowButton = new Button { Text = "Do Not Show Again" };
        bool suppress = false;

        okButton.Click += (s, e) => dialog.Close();
        dontShowButton.Click += (s, e) => {
            suppress = true;
            dialog.Close();
        };

        var buttonRow = new StackLayout {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items = { okButton, dontShowButton }
        };

        dialog.Content = new StackLayout {
            Spacing = 15,
            Items = { label, buttonRow }
        };

        dialog.ShowModal();
        return suppress;
    }


    /// <summary>
    /// Any write failure is swallowed, so the warning simply appears again on the next load.
    /// </summary>
    private static void WriteSuppressFile(string path, string details) {
        try {
            File.WriteAllText(path,
                $"Suppressed on {DateTime.Now:o}\n{details}");
        } catch {
            /* ignore IO errors */
        }
    }

    public sealed override string Name => "Parametric Robot Control";
    public sealed override string Info => "Parametric Robot Control for Grasshopper 2";
    public override string Author => "Example Author | Example Studio";
    public sealed override Grasshopper2.UI.Icon.IIcon? Icon { get; }
    /// <summary>
    /// The fallback text is used when the assembly carries no AssemblyCopyrightAttribute.
    /// </summary>
    public sealed override string Copyright => GetAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "Example Author | Example Studio";
    public sealed override string Website => "https://plugin-vendor.example";
    public sealed override string Contact => "https://plugin-vendor.example";
}
