using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace TormeRa.Controls
{
    /// <summary>
    /// Keeps one instance of the application per user. The first instance owns a named mutex and
    /// listens on a named pipe; a later instance sends it its command line (the program path
    /// first, as Environment.GetCommandLineArgs gives it) and exits. The first instance hands the
    /// arguments to ISingleInstanceApp.SignalExternalCommandLineArgs on its dispatcher.
    /// </summary>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private const int c_connectTimeoutMilliseconds = 5000;

        private static Mutex s_singleInstanceMutex;
        private static bool s_isFirstInstance;
        private static string s_channelName;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            s_channelName = uniqueName + "_" + Environment.UserName;
            s_singleInstanceMutex = new Mutex(true, s_channelName, out s_isFirstInstance);

            if (s_isFirstInstance)
            {
                var listener = new Thread(ListenForArguments) { IsBackground = true, Name = "SingleInstance" };
                listener.Start();
            }
            else
            {
                SignalFirstInstance(NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            }

            return s_isFirstInstance;
        }

        public static void Cleanup()
        {
            if (s_singleInstanceMutex == null)
            {
                return;
            }

            if (s_isFirstInstance)
            {
                s_singleInstanceMutex.ReleaseMutex();
            }
            s_singleInstanceMutex.Close();
            s_singleInstanceMutex = null;
        }

        private static void SignalFirstInstance(string[] args)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", s_channelName, PipeDirection.Out))
                {
                    pipe.Connect(c_connectTimeoutMilliseconds);
                    using (var writer = new BinaryWriter(pipe))
                    {
                        writer.Write(args.Length);
                        foreach (var arg in args)
                        {
                            writer.Write(arg);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                // The first instance is not listening (it is starting or closing): nothing to hand on.
            }
        }

        private static void ListenForArguments()
        {
            while (true)
            {
                var args = new List<string>();
                try
                {
                    using (var pipe = new NamedPipeServerStream(s_channelName, PipeDirection.In, 1))
                    {
                        pipe.WaitForConnection();
                        using (var reader = new BinaryReader(pipe))
                        {
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                args.Add(reader.ReadString());
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    continue;
                }

                var application = Application.Current as TApplication;
                application?.Dispatcher.BeginInvoke(new Action(async () => await application.SignalExternalCommandLineArgs(args)));
            }
        }
    }
}
