// Plain stand-in for SQL Server (the hosting database server is not rebuilt), so the 009 publisher's
// HostingDatabaseRepository can run here through Microsoft.Data.SqlClient unchanged. It speaks the
// part of the TDS protocol that client uses: pre-login, TLS inside TDS with a self-signed
// certificate (the publisher trusts the server certificate), login (any user and password), SQL
// batches, sp_executesql calls with int, uniqueidentifier, datetimeoffset, nvarchar and varbinary
// parameters, and begin/commit/rollback of a transaction. The SQL runs on a SQLite database file;
// uniqueidentifier and datetimeoffset values are kept as text (datetimeoffset in UTC, so text
// comparison orders them), and each result column is typed from its declared column type.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _connectionString;
    private readonly X509Certificate2 _certificate = CreateCertificate();

    private TdsServer(int port, string databaseFile)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
        _listener = new TcpListener(IPAddress.IPv6Any, port);
        _listener.Server.DualMode = true;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Listens on the port; runs the schema script first when one is given and the database file is new.</summary>
    public static TdsServer Start(int port, string databaseFile, string schemaFile = null)
    {
        var server = new TdsServer(port, databaseFile);
        if (schemaFile != null && !File.Exists(databaseFile))
        {
            using var connection = new SqliteConnection(server._connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Translate(File.ReadAllText(schemaFile));
            command.ExecuteNonQuery();
        }
        server._listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await server._listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(() => new Session(server, client).Run());
            }
        });
        return server;
    }

    public void Dispose() => _listener.Stop();

    // T-SQL's (MAX) length has no SQLite form; the column type name alone keeps the declared type.
    private static string Translate(string sql) => Regex.Replace(sql, @"\(\s*MAX\s*\)", string.Empty, RegexOptions.IgnoreCase);

    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private enum ColumnType { Int, Guid, DateTimeOffset, NVarChar, VarBinary }

    /// <summary>One client connection: TDS messages in, token streams out.</summary>
    private sealed class Session(TdsServer server, TcpClient client)
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
        private readonly SqliteConnection _database = new(server._connectionString);
        private Stream _stream;
        private SqliteTransaction _transaction;
        private int _packetSize = 4096;
        private long _transactionId;

        public void Run()
        {
            using (client)
            using (_database)
            {
                try
                {
                    _database.Open();
                    var network = client.GetStream();
                    _stream = network;
                    var (_, _, preLogin) = ReadMessage();
                    var encrypt = PreLoginOption(preLogin, 1) is { Length: 1 } option && option[0] != 2;
                    WriteMessage(PreLoginResponse(encrypt));
                    if (encrypt)
                    {
                        var wrapper = new HandshakeStream(network);
                        var tls = new SslStream(wrapper);
                        tls.AuthenticateAsServer(server._certificate, false, SslProtocols.Tls12, false);
                        wrapper.Handshaking = false;
                        _stream = tls;
                    }
                    while (true)
                    {
                        var (type, status, payload) = ReadMessage();
                        if ((status & 0x18) != 0 && _transaction != null)
                        {
                            _transaction.Rollback();
                            _transaction = null;
                        }
                        var tokens = new TokenWriter();
                        switch (type)
                        {
                            case Login7: Login(payload, tokens); break;
                            case SqlBatch: Execute(Encoding.Unicode.GetString(payload.AsSpan(AllHeadersLength(payload))), [], false, tokens); break;
                            case Rpc: Call(payload, tokens); break;
                            case TransactionManager: Transaction(payload, tokens); break;
                            case Attention: tokens.Done(0xFD, 0x20, 0, 0); break;
                            default: tokens.Error($"Message type {type} is not supported by the stand-in.").Done(0xFD, 0x02, 0, 0); break;
                        }
                        WriteMessage(tokens.ToArray());
                    }
                }
                catch (Exception e) when (e is IOException or EndOfStreamException or AuthenticationException or ObjectDisposedException)
                {
                    // The client went away.
                }
            }
        }

        private void Login(byte[] login, TokenWriter tokens)
        {
            _packetSize = Math.Max(512, BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8)));
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68)), length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
            var database = length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
            tokens.EnvChange(1, w => { w.BVarChar(database); w.BVarChar("master"); });
            tokens.EnvChange(7, w => { w.Byte(5); w.Bytes(Collation); w.Byte(0); });
            tokens.EnvChange(4, w => { w.BVarChar(_packetSize.ToString(CultureInfo.InvariantCulture)); w.BVarChar("4096"); });
            tokens.Token(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes([0x74, 0x00, 0x00, 0x04]);
                w.BVarChar("SqlServer stand-in");
                w.Bytes([16, 0, 0, 0]);
            });
            tokens.Done(0xFD, 0, 0, 0);
        }

        private void Transaction(byte[] payload, TokenWriter tokens)
        {
            var request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(AllHeadersLength(payload)));
            var descriptor = BitConverter.GetBytes(request == 5 ? ++_transactionId : _transactionId);
            switch (request)
            {
                case 5:
                    _transaction = _database.BeginTransaction();
                    tokens.EnvChange(8, w => { w.Byte(8); w.Bytes(descriptor); w.Byte(0); });
                    break;
                case 7 or 8:
                    if (request == 7) _transaction?.Commit(); else _transaction?.Rollback();
                    _transaction = null;
                    tokens.EnvChange(request == 7 ? (byte)9 : (byte)10, w => { w.Byte(0); w.Byte(8); w.Bytes(descriptor); });
                    break;
                default:
                    tokens.Error($"Transaction request {request} is not supported by the stand-in.").Done(0xFD, 0x02, 0, 0);
                    return;
            }
            tokens.Done(0xFD, 0, 0, 0);
        }

        private void Call(byte[] payload, TokenWriter tokens)
        {
            var reader = new ValueReader(payload, AllHeadersLength(payload));
            var nameLength = reader.UInt16();
            if (nameLength != 0xFFFF || reader.UInt16() != 10)
            {
                tokens.Error("Only sp_executesql calls are supported by the stand-in.").Done(0xFE, 0x02, 0, 0);
                return;
            }
            reader.UInt16();
            var values = new List<(string Name, object Value)>();
            try
            {
                while (!reader.AtEnd && reader.Peek() is not (0x80 or 0xFF))
                {
                    var name = reader.BVarChar();
                    reader.Byte();
                    values.Add((name, reader.Value()));
                }
            }
            catch (NotSupportedException e)
            {
                tokens.Error(e.Message).Done(0xFE, 0x02, 0, 0);
                return;
            }
            Execute((string)values[0].Value, values.Skip(2).ToList(), true, tokens);
        }

        private void Execute(string sql, List<(string Name, object Value)> parameters, bool inProcedure, TokenWriter tokens)
        {
            byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
            var command = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant() switch
            {
                "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0
            };
            try
            {
                using var statement = _database.CreateCommand();
                statement.CommandText = Translate(sql);
                statement.Transaction = _transaction;
                foreach (var (name, value) in parameters)
                    statement.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = statement.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        WriteRows(reader, tokens, done);
                } while (reader.NextResult());
                var affected = reader.RecordsAffected;
                tokens.Done(done, (ushort)(affected >= 0 ? 0x10 : 0), (ushort)command, Math.Max(affected, 0));
            }
            catch (SqliteException e)
            {
                tokens.Error(e.Message).Done(done, 0x02, (ushort)command, 0);
            }
            if (inProcedure)
            {
                tokens.Token(0x79, w => w.Int32(0), sized: false);
                tokens.Done(0xFE, 0, 0xE0, 0);
            }
        }

        private static void WriteRows(SqliteDataReader reader, TokenWriter tokens, byte done)
        {
            var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = declared.Select((name, i) => name switch
            {
                "INT" => ColumnType.Int,
                "UNIQUEIDENTIFIER" => ColumnType.Guid,
                "DATETIMEOFFSET" => ColumnType.DateTimeOffset,
                "NVARCHAR" => ColumnType.NVarChar,
                "VARBINARY" => ColumnType.VarBinary,
                _ => rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull) switch
                {
                    long => ColumnType.Int,
                    byte[] => ColumnType.VarBinary,
                    _ => ColumnType.NVarChar
                }
            }).ToArray();

            tokens.Token(0x81, w =>
            {
                w.UInt16((ushort)types.Length);
                for (var i = 0; i < types.Length; i++)
                {
                    w.Int32(0);
                    w.UInt16(0x0001);
                    switch (types[i])
                    {
                        case ColumnType.Int: w.Byte(0x26); w.Byte(4); break;
                        case ColumnType.Guid: w.Byte(0x24); w.Byte(16); break;
                        case ColumnType.DateTimeOffset: w.Byte(0x2B); w.Byte(7); break;
                        case ColumnType.NVarChar: w.Byte(0xE7); w.UInt16(0xFFFF); w.Bytes(Collation); break;
                        case ColumnType.VarBinary: w.Byte(0xA5); w.UInt16(0xFFFF); break;
                    }
                    var name = reader.GetName(i);
                    w.BVarChar(name.Length > 128 ? name[..128] : name);
                }
            }, sized: false);
            foreach (var row in rows)
            {
                tokens.Token(0xD1, w =>
                {
                    for (var i = 0; i < types.Length; i++)
                        w.Value(types[i], row[i] is DBNull ? null : row[i]);
                }, sized: false);
            }
            tokens.Done(done, 0x11, 0xC1, rows.Count);
        }

        private static int AllHeadersLength(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

        private static byte[] PreLoginOption(byte[] payload, byte token)
        {
            for (var i = 0; payload[i] != 0xFF; i += 5)
            {
                if (payload[i] == token)
                    return payload.AsSpan(BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 1)), BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 3))).ToArray();
            }
            return null;
        }

        private static byte[] PreLoginResponse(bool encrypt)
        {
            byte[][] options = [[16, 0, 0, 0, 0, 0], [encrypt ? (byte)1 : (byte)2], [0], [], [0]];
            var response = new List<byte>();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                response.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
                offset += options[i].Length;
            }
            response.Add(0xFF);
            foreach (var option in options)
                response.AddRange(option);
            return response.ToArray();
        }

        private (byte Type, byte Status, byte[] Payload) ReadMessage()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            byte type, status, first = 0;
            var isFirst = true;
            do
            {
                _stream.ReadExactly(header);
                type = header[0];
                status = header[1];
                if (isFirst) { first = status; isFirst = false; }
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                _stream.ReadExactly(body);
                payload.Write(body);
            } while ((status & 0x01) == 0);
            return (type, first, payload.ToArray());
        }

        private void WriteMessage(byte[] message)
        {
            byte packetId = 1;
            var chunk = _packetSize - 8;
            for (var offset = 0; offset == 0 || offset < message.Length; offset += chunk)
            {
                var length = Math.Min(chunk, message.Length - offset);
                _stream.Write(PacketHeader(0x04, offset + length >= message.Length, length, packetId++));
                _stream.Write(message, offset, length);
            }
            _stream.Flush();
        }
    }

    /// <summary>The 8-byte TDS packet header: type, end-of-message flag, big-endian length with the header, packet id.</summary>
    private static byte[] PacketHeader(byte type, bool last, int payloadLength, byte packetId)
    {
        var header = new byte[] { type, (byte)(last ? 1 : 0), 0, 0, 0, 0, packetId, 0 };
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(payloadLength + 8));
        return header;
    }

    // Latin1_General, case-insensitive: the collation sent for every nvarchar column.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>Carries the TLS handshake inside TDS pre-login packets; afterwards passes bytes through.</summary>
    private sealed class HandshakeStream(Stream inner) : Stream
    {
        private int _remaining;
        public bool Handshaking { get; set; } = true;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!Handshaking)
                return inner.Read(buffer, offset, count);
            if (_remaining == 0)
            {
                var header = new byte[8];
                inner.ReadExactly(header);
                _remaining = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            }
            var read = inner.Read(buffer, offset, Math.Min(count, _remaining));
            _remaining -= read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!Handshaking)
            {
                inner.Write(buffer, offset, count);
                return;
            }
            for (var start = 0; start < count; start += 4088)
            {
                var length = Math.Min(4088, count - start);
                inner.Write(PacketHeader(0x12, true, length, 0));
                inner.Write(buffer, offset + start, length);
            }
        }

        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Builds a token stream (little-endian, as TDS sends it).</summary>
    private sealed class TokenWriter
    {
        private readonly MemoryStream _buffer = new();

        public byte[] ToArray() => _buffer.ToArray();
        public void Byte(byte value) => _buffer.WriteByte(value);
        public void Bytes(ReadOnlySpan<byte> value) => _buffer.Write(value);
        public void UInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); Bytes(b); }
        public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Bytes(b); }
        public void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); Bytes(b); }
        public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>A token; sized tokens carry their body length as a ushort after the token byte.</summary>
        public TokenWriter Token(byte token, Action<TokenWriter> body, bool sized = true)
        {
            var inner = new TokenWriter();
            body(inner);
            Byte(token);
            if (sized)
                UInt16((ushort)inner._buffer.Length);
            Bytes(inner.ToArray());
            return this;
        }

        public TokenWriter EnvChange(byte type, Action<TokenWriter> values) => Token(0xE3, w => { w.Byte(type); values(w); });

        public TokenWriter Error(string message) => Token(0xAA, w =>
        {
            w.Int32(50000);
            w.Byte(1);
            w.Byte(16);
            w.UInt16((ushort)message.Length);
            w.Bytes(Encoding.Unicode.GetBytes(message));
            w.BVarChar("SqlServer stand-in");
            w.BVarChar(string.Empty);
            w.Int32(1);
        });

        public TokenWriter Done(byte token, ushort status, ushort command, long count) => Token(token, w =>
        {
            w.UInt16(status);
            w.UInt16(command);
            w.Int64(count);
        }, sized: false);

        public void Value(ColumnType type, object value)
        {
            switch (type)
            {
                case ColumnType.Int when value is null:
                case ColumnType.Guid when value is null:
                case ColumnType.DateTimeOffset when value is null:
                    Byte(0);
                    break;
                case ColumnType.Int:
                    Byte(4);
                    Int32(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    break;
                case ColumnType.Guid:
                    Byte(16);
                    Bytes(Guid.Parse((string)value).ToByteArray());
                    break;
                case ColumnType.DateTimeOffset:
                    var date = DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture).ToUniversalTime();
                    Byte(10);
                    Span<byte> time = stackalloc byte[8];
                    BinaryPrimitives.WriteInt64LittleEndian(time, date.TimeOfDay.Ticks);
                    Bytes(time[..5]);
                    BinaryPrimitives.WriteInt32LittleEndian(time, (int)(date.Ticks / TimeSpan.TicksPerDay));
                    Bytes(time[..3]);
                    UInt16(0);
                    break;
                default:
                    if (value is null)
                    {
                        Int64(-1);
                        break;
                    }
                    var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    Int64(bytes.Length);
                    if (bytes.Length > 0)
                    {
                        Int32(bytes.Length);
                        Bytes(bytes);
                    }
                    Int32(0);
                    break;
            }
        }
    }

    /// <summary>Reads RPC parameter values; each becomes the SQLite value its column keeps.</summary>
    private sealed class ValueReader(byte[] data, int position)
    {
        public bool AtEnd => position >= data.Length;
        public byte Peek() => data[position];
        public byte Byte() => data[position++];
        public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)); position += 2; return v; }
        private byte[] Take(int count) { var v = data.AsSpan(position, count).ToArray(); position += count; return v; }
        public string BVarChar() => Encoding.Unicode.GetString(Take(Byte() * 2));

        public object Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26:
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return null;
                    var bytes = Take(length);
                    return length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => (object)BitConverter.ToInt64(bytes) };
                }
                case 0x24:
                {
                    Byte();
                    var length = Byte();
                    return length == 0 ? null : new Guid(Take(length)).ToString();
                }
                case 0x2B:
                {
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return null;
                    var bytes = Take(length);
                    var time = new byte[8];
                    bytes.AsSpan(0, length - 5).CopyTo(time);
                    var date = new byte[4];
                    bytes.AsSpan(length - 5, 3).CopyTo(date);
                    var ticks = BitConverter.ToInt64(time) * (long)Math.Pow(10, 7 - scale) + BitConverter.ToInt32(date) * TimeSpan.TicksPerDay;
                    return new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "+00:00";
                }
                case 0xE7 or 0xA5:
                {
                    var maxLength = UInt16();
                    if (type == 0xE7) Take(5);
                    var bytes = maxLength == 0xFFFF ? Chunks() : UInt16() is var length and not 0xFFFF ? Take(length) : null;
                    return bytes is null ? null : type == 0xE7 ? Encoding.Unicode.GetString(bytes) : bytes;
                }
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
            }
        }

        private byte[] Chunks()
        {
            var total = BitConverter.ToUInt64(Take(8));
            if (total == ulong.MaxValue) return null;
            var value = new MemoryStream();
            for (var length = BitConverter.ToInt32(Take(4)); length != 0; length = BitConverter.ToInt32(Take(4)))
                value.Write(Take(length));
            return value.ToArray();
        }
    }
}
