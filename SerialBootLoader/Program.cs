/*
 * Command-line entry point that turns its arguments into one job and an exit code. The jobs are:
 * writing an image file over a serial port; setting, reading or hit-testing the device on a port;
 * and listing installed applications. An unknown command or any exception from a job prints a line
 * and returns 1. Success returns 0.
 */
using System;
using System.IO;
using System.Threading;
using InstallApp;


namespace SerialBootLoader
{
    class Program
    {
        const String USAGE = "usage: write PORT FILE | set PORT CH PAN ID | get PORT | hit PORT | apps";

        public static int Main(string[] args)
        {
            try
            {
                // The job name and the argument count together pick the job.
                switch (args.Length > 0 ? args[0] + "/" + args.Length : "")
                {
                    // The key is the job word plus the total argument count, so "write PORT FILE"
                    // becomes "write/3". A missing or extra argument gives another key and falls
                    // to the usage line.
                    case "write/3":
                        WriteImage(args[1], File.ReadAllBytes(args[2]));
                        break;
                    case "set/5":
                        // A non-numeric value makes int.Parse throw, which the catch below reports
                        // as an error with exit code 1.
                        new SlaveSetup { portName = args[1] }.SetSetting(int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
                        break;
                    case "get/2":
                        String[] data = new SlaveSetup { portName = args[1] }.GetSetting();
                        // Field 0 is the reply tag ("GET" in the tests), so the three settings
                        // start at index 1.
                        Console.WriteLine("ch=" + data[1] + " pan=" + data[2] + " id=" + data[3]);
                        break;
                    case "hit/2":
                        new SlaveSetup { portName = args[1] }.HitTest();
                        break;
                    case "apps/1":
                        foreach (AppData app in AppData.GetUninstallList())
                        {
                            Console.WriteLine(app.Name + "\t" + app.Version + "\t" + app.InstallDate + "\t" + app.Publisher);
                        }
                        break;
                    default:
                        Console.WriteLine(USAGE);
                        return 1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR:" + e.Message);
                return 1;
            }
            return 0;
        }

        static void WriteImage(String port, Byte[] image)
        {
            SerialBootLoader loader = new SerialBootLoader();
            // Setting e.Cancel keeps Ctrl+C from ending the process, and the flag makes
            // SendWriteCMD throw instead. The finally block then still closes the port.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; loader.isCancel = true; };

            loader.Open(port);
            try
            {
                loader.SendLoadCMD();
                loader.SendBootLoaderCMD();
                loader.SendHandShakeCMD();
                loader.SendEnableCMD();
                // The timer prints progress at once and then every 500 ms on a pool thread.
                // Leaving the using block stops it whether the write returns or throws.
                using (new Timer(state => Console.WriteLine("progress " + loader.progress.ToString("0.0") + "%"), null, 0, 500))
                {
                    loader.SendWriteCMD(image);
                }
                loader.SendRebootCMD();
            }
            finally
            {
                // The port is closed even when a step throws or the write is cancelled.
                loader.Close();
            }
        }
    }
}
