/*
 * Defines the two data shapes this driver serializes to JSON: a command made of a type name and
 * string-valued fields, and a container that groups commands under a type name.
 */
using System.Collections.Generic;

namespace ZENTANOR.Library.Drivers.NEURA
{
    public class JSON_Command
    {
        public string command_type { get; set; }
        public Dictionary<string, string> command_data { get; set; }
        public JSON_Command()
        {
            this.command_type = "";
            this.command_data = new Dictionary<string, string>();
        }
    }

    public class JSON_Container
    {
        public string container_type { get; set; }
        public List<JSON_Command> commands { get; set; }
        public JSON_Container()
        {
            this.container_type = "";
            this.commands = new List<JSON_Command>();
        }
        /// <summary>
        /// Reuses the command's type as the container type, and the list holds that same command
        /// object.
        /// </summary>
        public JSON_Container(JSON_Command cmd)
        {
            this.container_type = cmd.command_type;
            this.commands = new List<JSON_Command>() { cmd };
        }
    }

}
