/*
 * Warns the user when the host application cannot run the dependent plugin: first it checks that
 * Rhino is version 8 or newer, and only then checks that the .NET runtime is not .NET Framework
 * and is at least major version 8. All checks run in the component's constructor, not during
 * solving. Each warning opens a non-modal Eto window that offers "Do Not Show Again". Choosing it
 * writes a marker file next to the assembly. The marker's existence alone suppresses that warning
 * later.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino;

namespace ZENTANOR.FrameworkChecker
{
    /// <summary>
    /// A hidden component with no inputs or outputs, used only for the side effects of constructing
    /// it.
    /// </summary>
    public class FrameworkCheckerComponent : GH_Component
    {
        /// <summary>
        /// Runs the checks each time an instance is built. A Rhino version below 8 ends the
        /// constructor early, so at most one of the two dialogs appears per construction.
        /// </summary>
        public FrameworkCheckerComponent()
          : base(
                "ZENTANOR Version Check",
                "ZENTANOR VERSION",
                "This component checks whether the current Rhino environment can run ZENTANOR (Parametric Robot Control).",
                "Category",
                "Subcategory"
            )
        {
            // 0) Get the folder where this assembly is located
            var asmFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // 1) Rhino version check (if Rhino < 8)
            if (RhinoApp.Version.Major < 8)
            {
                // Only whether this file exists is tested; its contents are never read back, so
                // deleting it brings the warning back.
                var suppressFileRhino = Path.Combine(asmFolder, ".zentanor_suppress_rhino_warning");
                if (!File.Exists(suppressFileRhino))
                {
                    string message =
                        "ZENTANOR (Parametric Robot Control) requires Rhino 8 or higher.\n\n" +
                        $"You are currently using Rhino {RhinoApp.Version.Major}.\n\n" +
                        "Please update your Rhino to at least Rhino 8.";
                    // Passing the marker path lets the dialog's suppress button create exactly the
                    // file checked above.
                    ShowWarningDialog(
                        title: "ZENTANOR – Rhino Version Warning",
                        message: message,
                        size: new Size(500, 100),
                        suppressFilePath: suppressFileRhino,
                        suppressDetails: $"Rhino Version: {RhinoApp.Version}"
                    );
                }
                // If Rhino < 8, skip further checks (no need to check .NET runtime)
                return;
            }

            // 2) Runtime version check (only if Rhino >= 8)
            var runtimeDesc = RuntimeInformation.FrameworkDescription; // e.g. ".NET Core 8.0.3" or ".NET Framework 4.8"
            // On .NET Framework 4.x this is 4, which is why the framework case is detected from
            // the description string rather than from this number.
            var runtimeMajor = Environment.Version.Major;              // e.g. 8 for ".NET Core" or 4 for ".NET Framework"

            bool isFramework = runtimeDesc.StartsWith(".NET Framework", StringComparison.OrdinalIgnoreCase);
            // For example, a description not starting with ".NET Framework" and a major version of
            // 7 makes this true, while major 8 or higher makes both flags false and shows no
            // dialog.
            bool isCoreLow = (!isFramework && runtimeMajor < 8);

            if (isFramework || isCoreLow)
            {
                // This marker is separate from the Rhino-version marker, so suppressing one
                // warning never hides the other.
                var suppressPath = Path.Combine(asmFolder, ".zentanor_suppress_framework_warning");
                if (!File.Exists(suppressPath))
                {
                    // Build a user-friendly label for the current runtime
                    string currentRuntimeLabel =
                        isFramework
                            ? $".NET Framework ({runtimeDesc})"
                            : $".NET Core {runtimeMajor} ({runtimeDesc})";

                    string message =
                        $"Rhino is currently running on: {currentRuntimeLabel}\n\n" +
                        "ZENTANOR (Parametric Robot Control) requires .NET Core 8 or later.\n\n" +
                        "To switch the runtime, run the following command in the Rhino command line:\n\n" +
                        "    SetDotNetRuntime\n\n" +
                        "Then select \"NETCore\" and restart Rhino.\n" +
                        "Alternatively, use:\n" +
                        "    _SetDotNetRuntime Runtime=NETCore\n\n" +
                        "After changing the runtime, please restart Rhino.";

                    ShowWarningDialog(
                        title: "ZENTANOR – .NET Framework Warning",
                        message: message,
                        size: new Size(500, 100),
                        suppressFilePath: suppressPath,
                        suppressDetails: $"Runtime: {runtimeDesc}"
                    );
                }
            }
        }

        /// <summary>
        /// Shows a simple Eto-based dialog with "OK" and "Do not show again" buttons.
        /// </summary>
        private void ShowWarningDialog(string title, string message, Size size, string suppressFilePath, string suppressDetails)
        {
            // Topmost keeps the warning above Rhino's windows. Resizable is off, and MinimumSize
            // sets only a lower bound, so the layout can still grow to fit a long message.
            var form = new Form
            {
                Title = title,
                MinimumSize = size,
                Padding = new Padding(20),
                Resizable = false,
                Topmost = true
            };

            // Message label
            var label = new Label
            {
                Text = message,
                Wrap = WrapMode.Word
            };

            // OK button
            var okButton = new Button { Text = "OK" };
            // Closing without writing anything means the warning shows again on the next
            // construction.
            okButton.Click += (s, e) => form.Close();

            // Do not show again button
            var doNotShowAgainButton = new Button { Text = "Do Not Show Again" };
            doNotShowAgainButton.Click += (s, e) =>
            {
                // The marker is written before the form closes. A failed write is swallowed inside
                // the call, so the form still closes, but the warning will return.
                WriteSuppressFile(suppressFilePath, suppressDetails);
                form.Close();
            };

            // Horizontal layout for buttons
            var buttonsLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items =
                {
                    okButton,
                    doNotShowAgainButton
                }
            };

            // Main layout
            var mainLayout = new StackLayout
            {
                Spacing = 15,
                Items =
                {
                    label,
                    buttonsLayout
                }
            };

            form.Content = mainLayout;
            // Show is non-modal, so this method and the constructor return at once while the
            // window stays open.
            form.Show();
        }

        /// <summary>
        /// Writes a small text file with a timestamp so we know we've suppressed the warning.
        /// </summary>
        private void WriteSuppressFile(string path, string details)
        {
            // Any exception, such as a read-only plugin folder, is ignored, so suppression is
            // best-effort only.
            try
            {
                File.WriteAllText(
                    path,
                    $"Suppressed on {DateTime.Now:o}\n{details}"
                );
            }
            catch
            {
                // In case of any write errors, silently fail.
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs needed.
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs to register.
        }

        /// <summary>
        /// Left empty because the component produces no data. Its checks already ran when it was
        /// constructed.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No logic here; all checks occur in the constructor.
        }
        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Hidden exposure keeps the component off the Grasshopper toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Grasshopper identifies the component by this fixed GUID, so it must stay unchanged for
        /// existing references to resolve.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7558d704-500b-4c69-a3bc-b840d99465b3");
    }

    /// <summary>
    /// Supplies Grasshopper with the assembly's name, description, identity and version.
    /// </summary>
    public class ZENTANOR_FrameworkCheckerInfo : GH_AssemblyInfo
    {
        public override string Name => "ZENTANOR.FrameworkChecker";

        public override System.Drawing.Bitmap Icon => null;

        public override string Description =>
            "This component checks whether the Rhino version and .NET Framework are sufficient to run ZENTANOR.";
        public override Guid Id => new Guid("98e8dd6f-586b-418c-a16f-a31df11433a0");

        public override string AuthorName => "Alex Sample";

        public override string AuthorContact => "alex.sample@plugin-author.example";
        /// <summary>
        /// Reads the version from the assembly's own metadata, so it follows whatever version the
        /// build stamps on it.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
