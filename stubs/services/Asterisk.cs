// Stands in for the Asterisk manager interface (AMI) socket: greets each connection with
// "Asterisk Call Manager/1.1", sends every connection the lines it is given (standard input, and lines
// appended to the file named by ASTERISK_IN, default asterisk.in in the working folder) and answers PING.
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Asterisk
{
    static readonly List<NetworkStream> clients = new();

    public static void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
        Task.Run(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Broadcast(line);
        });
        Task.Run(() => Watch(Environment.GetEnvironmentVariable("ASTERISK_IN") ?? Path.GetFullPath("asterisk.in")));
    }

    static void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        Write(stream, "Asterisk Call Manager/1.1\r\n");
        lock (clients) clients.Add(stream);
        try
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Equals("PING", StringComparison.OrdinalIgnoreCase) || line.Equals("Action: Ping", StringComparison.OrdinalIgnoreCase))
                    Write(stream, "Response: Success\r\nPing: Pong\r\nTimestamp: " + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + "\r\n\r\n");
            }
        }
        catch (IOException) { }
        lock (clients) clients.Remove(stream);
        client.Dispose();
    }

    static void Broadcast(string line)
    {
        NetworkStream[] all;
        lock (clients) all = clients.ToArray();
        foreach (var stream in all) Write(stream, line + "\r\n");
    }

    static void Write(NetworkStream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        try { lock (stream) stream.Write(bytes, 0, bytes.Length); }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
    }

    /// <summary>Sends the lines appended to the file after the start (the whole file if it is made later).</summary>
    static async Task Watch(string path)
    {
        long offset = File.Exists(path) ? new FileInfo(path).Length : 0;
        var pending = "";
        while (true)
        {
            await Task.Delay(200);
            if (!File.Exists(path)) { offset = 0; continue; }
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (file.Length < offset) offset = 0;
            if (file.Length == offset) continue;
            file.Seek(offset, SeekOrigin.Begin);
            var text = pending + new StreamReader(file).ReadToEnd();
            offset = file.Position;
            var lines = text.Split('\n');
            pending = lines[^1];
            foreach (var line in lines[..^1]) Broadcast(line.TrimEnd('\r'));
        }
    }
}
