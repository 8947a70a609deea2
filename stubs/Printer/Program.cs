// Stand-in receipt printer: listens on raw TCP (--port, default 9100) on loopback, writes each
// connection's bytes to a file in --out, and prints the readable text the job carried, with the
// ESC/POS commands taken out.
using System.Net;
using System.Net.Sockets;
using System.Text;

string Arg(string flag, string fallback) =>
    Array.IndexOf(args, flag) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;

var port = int.Parse(Arg("--port", "9100"));
var output = Directory.CreateDirectory(Arg("--out", "printed")).FullName;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Stand-in printer on 127.0.0.1:{port}, keeping jobs in {output}");

var count = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var number = Interlocked.Increment(ref count);
    _ = Task.Run(async () =>
    {
        using (client)
        {
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            var file = Path.Combine(output, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{number}.bin");
            await File.WriteAllBytesAsync(file, bytes.ToArray());
            Console.WriteLine($"--- {bytes.Length} bytes, {file}");
            Console.WriteLine(Readable(bytes.ToArray()));
        }
    });
}

// Drops the command bytes: ESC and GS with their arguments, FS with its one, other controls.
static string Readable(byte[] job)
{
    var text = new StringBuilder();
    for (var i = 0; i < job.Length; i++)
    {
        var b = job[i];
        switch (b)
        {
            case 0x1B:
                // ESC p takes four bytes after it, ESC 2 and ESC @ none, the rest one.
                i += i + 1 < job.Length ? job[i + 1] switch { (byte)'p' => 4, (byte)'2' or (byte)'@' => 1, _ => 2 } : 1;
                break;
            case 0x1D:
                // GS V B takes two, GS ! one.
                i += i + 1 < job.Length && job[i + 1] == (byte)'V' ? 3 : 2;
                break;
            case 0x1C:
                i += 1;
                break;
            case 0x0A:
                text.Append('\n');
                break;
            default:
                if (b >= 0x20 && b < 0x7F) text.Append((char)b);
                else if (b >= 0x80) text.Append(Encoding.Latin1.GetString([b]));
                break;
        }
    }
    return text.ToString().TrimEnd('\n');
}
