/*
 * Exercises HttpServer over real loopback sockets. StartServer finds a free port, registers the
 * GET /hello/{name} route and starts listening. Exchange writes raw request bytes and reads the
 * reply to the end. Each test compares the exact reply text, so the status line, headers and body
 * must match byte for byte. Every test stops the server in a finally block, so a failed assertion
 * cannot leave a listener bound for the next test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Princess.Utils.Web;
using Xunit;

namespace Princess.Tests
{
	public class HttpServerTests
	{
		// A loopback server with the code's own routing, on a port the system has just freed.
		static HttpServer StartServer(out int port)
		{
			// Binding to port 0 makes the OS pick an unused port. The probe is stopped at once so
			// the server can bind the same number; the port is only known to be free at the moment
			// of the probe.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			var server = new HttpServer();
			server.Port = port;
			server.AddLoopbackEndpoint();
			// The {name} segment arrives in request.Params. For /hello/ann the body is "Hello,
			// ann", which is 10 ASCII bytes; that is why the expected replies carry
			// Content-Length: 10.
			server.Get("/hello/{name}", (request, response) => response.Send("Hello, " + request.Params["name"]));
			server.Start();
			return server;
		}

		// Sends raw request text and reads the reply until the server closes the connection.
		static string Exchange(int port, string requestText)
		{
			using (var client = new TcpClient())
			{
				// With 5000 ms timeouts, a server that never closes the connection fails the test
				// after five seconds instead of hanging in ReadToEnd.
				client.ReceiveTimeout = 5000;
				client.SendTimeout = 5000;
				client.Connect(IPAddress.Loopback, port);
				NetworkStream stream = client.GetStream();
				byte[] bytes = Encoding.ASCII.GetBytes(requestText);
				stream.Write(bytes, 0, bytes.Length);
				// ReadToEnd returns only when the server closes the socket, so each exchange also
				// checks that the server closes the connection after one reply.
				return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
			}
		}

		[Fact]
		public void ARoutedGetIsAnsweredWithTheHandlersBodyAndPathParameter()
		{
			int port;
			HttpServer server = StartServer(out port);
			try
			{
				Assert.True(server.Listening);
				// The query string ?x=1 must not stop the route from matching, and it must not
				// become part of the name parameter.
				string reply = Exchange(port, "GET /hello/ann?x=1 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");

				Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nHello, ann", reply);
			}
			finally
			{
				server.Stop();
			}
			// Listening turns false once Stop has returned.
			Assert.False(server.Listening);
		}

		[Fact]
		public void MalformedOrUnroutedRequestsAreRefusedWith404AndNoBody()
		{
			int port;
			HttpServer server = StartServer(out port);
			try
			{
				const string refused = "HTTP/1.1 404 OK\r\n\r\n";
				// A first line that is not "METHOD URL HTTP/1.1" leaves no method or url to route.
				Assert.Equal(refused, Exchange(port, "GARBAGE\r\n\r\n"));
				// Only the exact version HTTP/1.1 is accepted, so an otherwise routable HTTP/1.0
				// request gets the same bodiless 404.
				Assert.Equal(refused, Exchange(port, "GET /hello/ann HTTP/1.0\r\n\r\n"));
				// Routes match on method and path together.
				Assert.Equal(refused, Exchange(port, "POST /hello/ann HTTP/1.1\r\n\r\n"));
				// No route exists for /bye, so the reply is the same 404 as for a malformed
				// request.
				Assert.Equal(refused, Exchange(port, "GET /bye HTTP/1.1\r\n\r\n"));
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void ARequestRepeatingAHeaderIsStillAnswered()
		{
			int port;
			HttpServer server = StartServer(out port);
			try
			{
				// A header name that appears twice must not fail request parsing; the reply equals
				// the one for a request with a single header.
				string reply = Exchange(port, "GET /hello/ann HTTP/1.1\r\nAccept: text/plain\r\nAccept: */*\r\n\r\n");

				Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nHello, ann", reply);
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void APostBodyArrivingAfterTheHeadersReachesTheRouteWholeWithItsBlankLines()
		{
			int port;
			HttpServer server = StartServer(out port);
			// This route is added to a server that is already running, and requests still reach
			// it.
			server.AddRoute("POST", "/echo", (request, response) => response.Send(request.Data));
			try
			{
				// The body holds its own blank line. A reader that ended the request at the first
				// blank line after the headers would lose "b=2", so the body has to be read by
				// Content-Length (3 + 4 + 3 = 10 characters).
				const string body = "a=1\r\n\r\nb=2";
				using (var client = new TcpClient())
				{
					client.ReceiveTimeout = 5000;
					client.SendTimeout = 5000;
					client.Connect(IPAddress.Loopback, port);
					NetworkStream stream = client.GetStream();
					// In ASCII one character is one byte, so body.Length gives the byte count the
					// server should wait for.
					byte[] header = Encoding.ASCII.GetBytes("POST /echo HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
					stream.Write(header, 0, header.Length);
					// The body comes in a later packet, after the server has read the headers.
					System.Threading.Thread.Sleep(300);
					byte[] bytes = Encoding.ASCII.GetBytes(body);
					stream.Write(bytes, 0, bytes.Length);

					string reply = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
					// The echo route returns request.Data unchanged, so the reply body must be all
					// 10 characters, including the inner CRLF pair.
					Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body, reply);
				}
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
