/*
 * Starts one local S3 server process on a free port and points the AWS SDK at it, then runs the
 * library's worker thread. The S3 collection shares this single fixture, so every test class in it
 * sees the same server and objects, and its tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Amazon.Runtime;
using Xunit;

namespace Core.Tests
{
    // Starts stubs/s3server.py, the stand-in for Amazon S3, and the library's one worker thread, for all S3 tests.
    public class S3StandIn : IDisposable
    {
        readonly Process _server;
        readonly Thread _worker;

        public S3StandIn()
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped so the server
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ProcessStartInfo start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "s3server.py"));
            start.ArgumentList.Add(port.ToString());
            start.ArgumentList.Add(S3.BucketName);
            start.ArgumentList.Add(S3.CrashBucketName);
            _server = Process.Start(start);
            // Blocks until the server prints its first line, so no test sends a request before it
            // is listening.
            _server.StandardOutput.ReadLine();

            // The AWS SDK reads this variable as the S3 endpoint, sending requests to the local
            // server instead of Amazon.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + port);
            S3.Credentials = new BasicAWSCredentials("test", "test");
            _worker = new Thread(S3.S3WorkerThread);
            _worker.Start();
        }

        public void Dispose()
        {
            // The worker is told to finish and joined before the server is killed, so no request
            // is left mid-flight.
            S3.SignalS3RequestsComplete();
            _worker.Join();
            _server.Kill();
            _server.WaitForExit();
        }
    }

    [CollectionDefinition("S3")]
    public class S3Collection : ICollectionFixture<S3StandIn>
    {
    }
}
