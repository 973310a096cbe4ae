// Stand-in for the robot controller's device manager (iiQKA.OS 2); see DeviceManager.cs.
// dotnet run --project stubs/SpocService -- --urls http://127.0.0.1:50051 --root ./device-manager-files
SpocService.DeviceManagerStandIn.Build(args).Run();
