/*
 * Runs an ABB robot program through a ZENTANOR server as a Grasshopper 2 component: it reads the
 * inputs, connects, sets up an ABB RWS driver when the robot changes, and simulates or executes
 * the flattened command tree. Besides the base-class buffers, three instance fields decide what is
 * sent again on each solution. These are the last Run value, the last override speed, and whether
 * Run has been seen false. The order matters: the connection is made before driver setup, and
 * setup comes before the speed and Run updates. A Run change clears the command hash buffer, so
 * the task is sent again on the same solution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Components.Abstract;
using ZENTANOR.GRPC.Client;
using Eto.Drawing;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.GH2.Components.Core
{
    [GrasshopperIO.IoId( "d71e5f3a-8b2c-4d9e-a6f1-7c3e9b5d2a4f" )]
    public sealed class Core_ABB_RWS : ZENTANOR.GH2.Components.Abstract.Core
    {
        #region Instance Fields
        /// <summary>
        /// Starts false, so a Run input that is already true when the component is created or
        /// loaded is ignored until Run has been false in at least one solution.
        /// </summary>
        private bool _seenRunFalse = false;
        // Tracks the OV speed sent to RWS.
        private int ovSpeedBuffer = -1;
        // Tracks the RUN value sent to RWS.
        private bool? runBuffer = null;
        #endregion

        #region Icon
        private static Grasshopper2.UI.Icon.IIcon? _icon = null;
        /// <summary>
        /// The icon is cached in a static field, so the license state at the first request decides
        /// the lock badge for every instance until the process restarts.
        /// </summary>
        protected override Grasshopper2.UI.Icon.IIcon? IconInternal => _icon ??= CreateIcon();

        private static Grasshopper2.UI.Icon.IIcon CreateIcon()
        {
            var originalBmp = Eto.Drawing.Bitmap.FromResource( "ZENTANOR.GH2.Resources.abb_rws_zentanor.png", typeof( Core_ABB_RWS ) );
            var license = Static.Configuration.LicenseState;
            // The plain icon is used only if the license state is non-null, valid and not
            // community; every other case gets the lock badge overlay.
            if( license is { IsValid: true, IsCommunity: false } )
                return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap( originalBmp );
            var lockBmp = Static.BitmapOperations.OverlayLockBadge( originalBmp );
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap( lockBmp );
        }
        #endregion

        #region Component
        public Core_ABB_RWS()
            : base( new Grasshopper2.UI.Nomen( "Core ABB RWS", "Core component for simulating ABB robots and executing code via ABB Robot Web Services. Preview. Requires license.",
                                "ZENTANOR", "01 | Core", 3, Grasshopper2.UI.Rank.Normal ) )
        {
        }

        public Core_ABB_RWS( GrasshopperIO.IReader reader )
            : base( reader )
        {
            // Only the deserializing constructor needs this, because a new instance already gets
            // OV Speed from AddInputs.
            EnsureOvSpeedParam();
        }

        // Adds the OV Speed input if an instance is missing it (e.g. upgraded from
        // a version that did not have it).
        private void EnsureOvSpeedParam()
        {
            for( int i = 0; i < Parameters.InputCount; i++ )
            {
                // The match is on the exact display name, so a renamed input would lead to a
                // second OV Speed input being added.
                if( Parameters.Input( i ).Nomen.Name == "OV Speed" )
                    return;
            }

            IntegerParameter ov = new IntegerParameter( "OV Speed", "OV",
                "Override speed [0-100]%.",
                Access.Item );
            ov.Set( 10 );
            // OV Speed belongs at index 7, just after Run, which is where Process reads it. With
            // fewer than seven inputs it is appended at the end instead.
            Parameters.AddInput( ov, Math.Min( 7, Parameters.InputCount ), null );
        }

        protected override void AddInputs( InputAdder inputs )
        {
            // These input positions 0 to 7 are the indices that Process reads with GetItem and
            // GetTree, so the order must not change.
            inputs.AddNumber( "Simulation Slider", "SIM", "Simulation slider (0-1).", Access.Item, Requirement.Optional ).Set( 1 );
            inputs.AddText( "Server IP:Port", "IP:PORT", "Server address.", Access.Item, Requirement.Optional ).Set( "https://127.0.0.1:5001" );
            inputs.AddGeneric( "ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", Access.Tree, Requirement.Mandatory );
            inputs.AddGeneric( "Robot", "ROBOT", "Robot definition.", Access.Item, Requirement.Optional );
            inputs.AddGeneric( "Tool Library", "TOOLS", "Tool Library.", Access.Tree, Requirement.Mandatory );
            inputs.AddGeneric( "Collision Geometry", "COLLISION", "Collision Geometry from the Collision Geometry Builder.", Access.Item, Requirement.Mandatory );
            inputs.AddBoolean( "Run", "RUN", "Run the program on the robot via ABB RWS (connects to the controller and starts RAPID execution).", Access.Item, Requirement.Optional ).Set( false );
            inputs.AddInteger( "OV Speed", "OV", "Override speed [0-100]%.", Access.Item, Requirement.Optional ).Set( 10 );
        }

        protected override void AddOutputs( OutputAdder outputs )
        {
            outputs.AddBoolean( "Simulation Validity", "VALID", "TRUE if the simulation is valid.", Access.Tree );
            outputs.AddGeneric( "Simulation Result", "SIM", "Result of the ZENTANOR simulation.", Access.Tree );
            outputs.AddGeneric( "Visualization Reference", "VIZ", "Visualization reference for the Visualizer.", Access.Item );
        }

        protected override void Process( IDataAccess access )
        {
            // Without a full license the component returns before reading any input, leaving every
            // output unset.
            if( !Static.Configuration.HasFullLicense() )
            {
                access.AddError( "This component requires a full ZENTANOR license." );
                return;
            }

            // An error stored by the previous solution, such as a failed Run update, is shown once
            // here and then cleared.
            if( lastErrorMessage is not null )
                access.AddError( lastErrorMessage );
            lastErrorMessage = null;

            InitializeConduit();

            // -- Collect all inputs into locals first ----------------------------------
            access.GetItem<double>( 0, out var simValue );

            access.GetItem<string>( 1, out var serverAddress );

            Tree<ICommand> tree = null;
            access.GetTree( 2, ref tree );

            access.GetItem<IRobotProperties?>( 3, out var robot );

            Tool[]? toolsArray = null;
            Tree<Tool> toolsTree = null;
            access.GetTree( 4, ref toolsTree );
            if( toolsTree is not null )
            {
                var toolsList = new List<Tool>();
                foreach( Tool t in toolsTree.NonNullItems )
                    toolsList.Add( t );
                if( toolsList.Count > 0 )
                    toolsArray = toolsList.ToArray();
            }

            PolyMesh? polyMesh = null;
            // If reading the collision geometry throws, polyMesh stays null and the solution
            // continues.
            try
            {
                access.GetItem<PolyMesh?>( 5, out polyMesh );
            }
            catch
            {
            }

            access.GetItem<bool>( 6, out var run );

            access.GetItem<int>( 7, out int ovSpeed );

            // Run is acted on only after a false has been seen. For example, a file saved with Run
            // true shows the warning until Run is set false and then true again.
            if( !run )
            {
                _seenRunFalse = true;
            }
            else if( !_seenRunFalse )
            {
                run = false;
                access.AddWarning( "RUN was true at load. Set RUN to FALSE, then back to TRUE to execute on the robot." );
            }

            // Without a robot the solution ends silently, before connecting or setting any output.
            if( robot is null )
                return;

            if( !ValidateRobotBrand( robot, "ABB", access ) )
                return;

            if( !CheckCommandInput( access, 2 ) )
                return;

            var commands = FlattenCommandTree( tree );
            bool hasCommands = commands.Count > 0;

            // A null tool result means the robot data could not be gathered, and the helper has
            // already reported that.
            var (robotHash, robotTools) = CollectRobotHashAndTools( robot, toolsArray ?? Array.Empty<Tool>(), polyMesh, access );
            if( robotTools is null )
                return;

            var force = CheckForceSetup();

            if( !EnsureConnection( serverAddress, access ) )
                return;

            CheckSettingsOverrideChanged( access );

            // The driver is set up again only on a successful connection to the same address as
            // the input, and only when the robot hash changed or the force check asked for it.
            bool forceRecompute = connectFeedback.Status == ZENTANOR.Core.Classes.Status.Success
                               && actIP == serverAddress
                               && ( robotHash != robotHashBuffer || force );

            if( forceRecompute )
            {
                if( !PerformRobotSetup( robot, robotTools, polyMesh, "ABB.ABB_RWS_Driver", robotHash, access, "abb_rws" ) )
                    return;

                // This is sent regardless of ovSpeedBuffer, because the newly set up driver has
                // not received any speed yet.
                SendOvSpeed( ovSpeed );
                // The new driver has no run state yet either, so Run is sent again below.
                runBuffer = null;
            }

            var overrideDic = ApplySettingsOverride( access );

            // Express the requested override speed and the Run state on the robot
            // while connected.
            if( connectFeedback.Status == ZENTANOR.Core.Classes.Status.Success )
            {
                // For example, if 10 was sent and the input is now 25, the new speed is sent and
                // the buffer becomes 25. The same 25 on the next solution sends nothing.
                if( ovSpeed != ovSpeedBuffer )
                {
                    SendOvSpeed( ovSpeed );
                }

                // Express the Run state on the controller when it is toggled and
                // force the command set to be resent.
                if( run != runBuffer )
                {
                    // This call blocks the solution until the server answers.
                    var result = client.UpdateVariableChecked( new Variable( "Run", run ) ).GetAwaiter().GetResult();
                    if( result.Success )
                    {
                        runBuffer = run;
                        cmdHashBuffer = -1;
                    }
                    else
                    {
                        lastErrorMessage = "Run state update failed: " + result.Message;
                        access.AddError( lastErrorMessage );

                        // On failure, runBuffer stays unchanged, so the next solution tries again.
                        // A failed start stops here, while a failed stop still falls through to
                        // simulate.
                        if( run )
                            return;
                    }
                }
            }

            if( !hasCommands )
            {
                // With no commands there is nothing to simulate, so only the live robot view and
                // the outputs are refreshed.
                ShowRealtimeWithoutCommands( run );
                UpdateMessage( "Ready - connect ZENTANOR Commands to simulate" );
                SetStandardOutputs( access );
                return;
            }

            // Restore a withdrawn toolpath before simulating.
            RestoreWithdrawnToolpath();

            // Command hash, combined with the Run state.
            int cmdHash = ComputeCommandHash( commands, access );
            // int.MinValue signals that hashing failed, and the helper has already reported it.
            if( cmdHash == int.MinValue )
                return;
            // Adding 0 or 1 makes a Run toggle change the hash. For example, a hash of 500 becomes
            // 501 when Run is true, which forces a new task.
            cmdHash += Convert.ToInt32( run );

            // freshSettings forces one rerun after a settings change, even when the command hash
            // is unchanged.
            if( cmdHash != cmdHashBuffer || freshSettings )
            {
                freshSettings = false;
                lastErrorMessage = null;

                Task newTask = new Task();

                if( run )
                    newTask.TaskType = TaskType.SimulateAndExecuteTask;
                else
                    newTask.TaskType = TaskType.SimulateTask;

                foreach( var command in commands )
                    newTask.Commands.Add( command );

                newTask.Name = "Parametric Robot Control: " + newTask.Commands.Count.ToString() + " motion groups / commands.";

                UpdateMessage( "Adding task " + newTask.Name );

                simFeedback = RunTask( newTask, overrideDic );

                UpdateToolpath( simFeedback.Result );
                PublishMotionIssues( newTask, simFeedback.Result );

                UpdateMessage( "Simulation ready" );

                if( simFeedback.ConnectionFeedback.Status != ZENTANOR.Core.Classes.Status.Success )
                {
                    lastErrorMessage = "Error while adding task: " + simFeedback.ConnectionFeedback.Message;
                    access.AddError( lastErrorMessage );
                }

                // A missing result is treated as valid, so only an explicit invalid result turns
                // VALID false.
                isValid = simFeedback.Result is null || simFeedback.Result.IsValid;

                // The robot pose is moved to the current slider position right after the task
                // runs.
                UpdateVisualization( client.UpdateRobot( ( float )simValue ).GetAwaiter().GetResult() );

                // Storing the hash means later solutions with the same commands and Run state skip
                // the task and only follow the slider.
                cmdHashBuffer = cmdHash;
            }
            else if( simValue != simBuffer )
            {
                // Only the slider moved, so only the pose is updated and no task is sent.
                HandleSimSliderUpdate( simValue );
            }

            SetStandardOutputs( access );
        }

        // Sends the override speed to the server asynchronously. ovSpeedBuffer is
        // reset when the send fails, so the next solution retries.
        private void SendOvSpeed( int ovSpeed )
        {
            // The local copy lets the continuation compare against this call's value. If a later
            // call already stored another speed, a late failure from this call leaves that value
            // alone.
            int sent = ovSpeed;
            // Set before the call starts, so repeated solutions with the same value do not send
            // again and a quick failure still finds it to reset.
            ovSpeedBuffer = sent;
            client.UpdateVariableChecked( new Variable( "OV", sent ) ).ContinueWith( t =>
            {
                if (!t.Result.Success && ovSpeedBuffer == sent)
                    ovSpeedBuffer = -1;
            }, System.Threading.Tasks.TaskScheduler.Default );
        }
        #endregion
    }
}
