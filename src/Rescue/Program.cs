// Runs the command line and returns its exit code as the process's.
return await MiriTo.Rescue.Cli.RunAsync(args);
