using Grpc.Core;

namespace ZENTANOR.Server
{
    using ZENTANOR.GRPC;
    using Task = System.Threading.Tasks.Task; // the message ZENTANOR.GRPC.Task would hide it

    /// <summary>ParametricRobotControlLibraryService: the Library's robot, driver and external-axis presets.</summary>
    public class LibraryService : ParametricRobotControlLibraryService.ParametricRobotControlLibraryServiceBase
    {
        public override Task<DescribeLibraryReply> DescribeLibrary(DescribeLibraryRequest request, ServerCallContext context)
        {
            return Task.FromResult(Library.LibraryCatalog.Describe(request.DriverClass));
        }
    }
}
