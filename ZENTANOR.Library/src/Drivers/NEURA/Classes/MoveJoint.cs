/*
 * Builds a move_joint request that turns itself into JSON text. Only the function name, the
 * positional arguments and the keyword properties are written; the reply, status, command text and
 * type are left out. Speed and acceleration default to 50 and the safety toggle to true unless the
 * caller sets them.
 */
using ZENTANOR.Core.Commands;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZENTANOR.Core.Commands.Motion.Groups;

namespace ZENTANOR.Library.Drivers.NEURA.Classes
{
    public class MoveJoint : IBaseCommand
    {
        [JsonPropertyName("function")]
        public string Function { get; set; } = "move_joint";

        [JsonPropertyName("args")]
        public object[] Arguments { get; set; } = [];

        [JsonIgnore]
        public string Reply { get; set; } = string.Empty;

        public MoveJoint()
        {
        }

        public MoveJoint(PTPMotionGroup ptpMotionGroup)
        {
            
        }

        [JsonPropertyName("kwargs")]
        public MoveJointProperties moveJointProperties{ get; set; }

        [JsonIgnore]
        public Status Status { get; set; } = Status.Generated;

        [JsonIgnore]
        public string Command 
        {
            // Serializes on every read, so later changes to the arguments or properties appear in
            // the next text. If the properties object was never set, kwargs is written as null.
            get
            {
                return JsonSerializer.Serialize<MoveJoint>(this);
            }
        }

        [JsonIgnore]
        public string CommandType 
        {
            // Returns the function name, so it reads move_joint unless Function is changed.
            get
            {
                return Function;
            }
        }

        public class MoveJointProperties
        {
            [JsonPropertyName("target_joint")]
            public float[][] TargetJoint { get; set; }

            [JsonPropertyName("current_joint_angles")]
            public float[] CurrentJointAngles { get; set; }

            [JsonPropertyName("speed")]
            public float Speed { get; set; } = 50;

            [JsonPropertyName("acceleration")]
            public float Acceleration { get; set; } = 50;

            [JsonPropertyName("safety_toggle")]
            public bool SafetyToggle { get; set; } = true;

        }

    }
}
