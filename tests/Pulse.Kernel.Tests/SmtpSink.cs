using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dapper;
using Pulse.Data;

namespace Pulse.Kernel.Tests {
    /// <summary>An SMTP server on a loopback port that keeps the data of each mail; the Settings row is pointed at it.</summary>
    sealed class SmtpSink : IDisposable {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public List<string> Mails { get; } = new List<string>();

        public SmtpSink() {
            _listener.Start();
            using (var db = Db.Open()) db.Execute("update Settings set SmtpHost = 'localhost', SmtpPort = @Port", (IPEndPoint)_listener.LocalEndpoint);
            System.Threading.Tasks.Task.Run(serve);
        }

        async System.Threading.Tasks.Task serve() {
            while (true) {
                using var client = await _listener.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 sink");
                string line, data = null;
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                    if (data == null) {
                        data = line.StartsWith("DATA") ? "" : null;
                        writer.WriteLine(data == null ? "250 ok" : "354 go on");
                    } else if (line != ".") {
                        data += line + "\n";
                    } else {
                        lock (Mails) Mails.Add(data.Replace("=\n", ""));
                        data = null;
                        writer.WriteLine("250 kept");
                    }
                writer.WriteLine("221 bye");
            }
        }

        public void Dispose() { _listener.Stop(); }
    }
}
