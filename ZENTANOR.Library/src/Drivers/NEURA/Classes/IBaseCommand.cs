/*
 * Defines a command that supplies its own text form and carries its reply, status and type, which
 * are excluded from JSON serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENTANOR.Library.Drivers.NEURA.Classes
{
    public interface IBaseCommand
    {
        public string Command {  get;  }

        [JsonIgnore]
        public string Reply { get; set; }

        [JsonIgnore]
        public Status Status { get; set; }

        [JsonIgnore]
        public string CommandType { get; }

        
    }

    public enum Status
    {
        Generated,
        Processing,
        Finished
    }

}
