using System;
using System.IO;
using Dalveza.Logger;
using Dalveza.Logger.macOS;

// Logs through AppleSystemLog into a file, as a caller of the macOS wrapper would, then prints it.
var path = Path.Combine(Path.GetTempPath(), "asl-example.log");
var log = new AppleSystemLog("asl-example", "user", path, FileMode.Create);

log.Log(null, LogLevels.Notice, "Started {0}", "the example");
log.Log(null, LogLevels.Warning, "Disk is {0}% full", 93);

log.Set("Project", "Dalveza");
Console.WriteLine("Key Project = " + log.Get("Project"));

using (var message = new AppleSystemLogMessage())
{
    message.Set("Sender", "asl-example-message");
    log.Log(message, LogLevels.Error, "Logged with a message of its own");
}

// Only warnings and worse pass from here on.
log.SetFilter(FilterMask.UpToWarning);
log.Log(null, LogLevels.Notice, "This notice is kept out by the filter");
log.Log(null, LogLevels.Error, "This error passes the filter");
log.Close();

Console.WriteLine("--- " + path);
Console.Write(File.ReadAllText(path));
