/*
 * Provides an in-process SMTP endpoint for the mail tests. LineServer handles the socket and the
 * line exchange, while SmtpSink's answer function keeps just enough state to collect each message
 * body between DATA and the closing dot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dapper;
using Pulse.Data;

namespace Pulse.Kernel.Tests {
    /// <summary>A line-protocol server on a loopback port: answer gives the reply to each line (null: none); QUIT ends a session.</summary>
    class LineServer : IDisposable {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back through Port after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LineServer(string greeting, Func<string, string> answer) {
            _listener.Start();
            System.Threading.Tasks.Task.Run(async () => {
                while (true) {
                    // Clients are served one at a time; once Dispose stops the listener, the
                    // pending accept fails and the loop ends.
                    using var client = await _listener.AcceptTcpClientAsync();
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine(greeting);
                    for (var line = reader.ReadLine(); line != null; line = line.StartsWith("QUIT") ? null : reader.ReadLine())
                        if (answer(line) is string reply) writer.WriteLine(reply);
                }
            });
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Dispose() { _listener.Stop(); }
    }

    /// <summary>An SMTP server that keeps the data of each mail; the Settings row is pointed at it.</summary>
    sealed class SmtpSink : IDisposable {
        readonly LineServer _server;
        string _data;

        public List<string> Mails { get; } = new List<string>();

        public SmtpSink() {
            _server = new LineServer("220 sink", line => {
                // A null _data means command mode: every command gets 250 except DATA, which
                // switches to collecting the body.
                if (_data == null) {
                    _data = line.StartsWith("DATA") ? "" : null;
                    return _data == null ? "250 ok" : "354 go on";
                }
                if (line != ".") {
                    _data += line + "\n";
                    return null;
                }
                // Removing '=\n' joins quoted-printable soft line breaks so long text and links
                // can be matched whole; the lock covers the test reading Mails at the same time.
                lock (Mails) Mails.Add(_data.Replace("=\n", ""));
                _data = null;
                return "250 kept";
            });
            using (var db = Db.Open()) db.Execute("update Settings set SmtpHost = 'localhost', SmtpPort = @Port", _server);
        }

        public void Dispose() { _server.Dispose(); }
    }
}
