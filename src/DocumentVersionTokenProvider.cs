/*
 * Builds a token from the earliest UpdatedUtcTime among the documents in the licenses collection.
 * It signs that date's day number with HMAC-SHA256, keyed by a fixed string. The result is
 * computed once per instance and cached. With no documents the token is null, and that null is
 * cached too.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.DocumentDb;

class DocumentVersionTokenProvider
{
    private readonly DocumentDatabase _database;
    private string? _value;
    private bool _loaded;
    private readonly string _hmacKey;

    public DocumentVersionTokenProvider(DocumentDatabase database)
    {
        _database = database;
        _hmacKey = GetHmacKey();
    }

    private string GetHmacKey()
    {
        return "A1$tdInBay4l9OCs+Ybc!";
    }

    public async Task<string?> GetVersionTokenAsync()
    {
        if (_loaded)
        {
            return _value;
        }

        var documents = await _database.GetMetadataAsync("licenses", DocumentQuery.All);
        var oldestDocument = documents.MinBy(a=>a.UpdatedUtcTime);
        var oldestDate = oldestDocument?.UpdatedUtcTime;
        var oldestDateOnly = oldestDate.HasValue ? DateOnly.FromDateTime(oldestDate.Value) : default(DateOnly?);

        if (oldestDateOnly == null)
        {
            _value = null;
        }
        else
        {
            // DayNumber counts days from DateOnly.MinValue, and BitConverter turns it into 4 bytes
            // in the machine's byte order.
            var oldestDateBytes = BitConverter.GetBytes(oldestDateOnly.Value.DayNumber);
            _value = GetSignatureFromBuffer(oldestDateBytes);
        }

        _loaded = true;

        return _value;
    }

    private string GetSignatureFromBuffer(byte[] bytes)
    {
        var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_hmacKey));
        try
        {
            var hash = hmac.ComputeHash(bytes);
            // The result is Base64 of the 4 day bytes, a dash, then Base64 of the 32-byte hash: 8
            // characters plus '-' plus 44 characters.
            return Convert.ToBase64String(bytes) + "-" + Convert.ToBase64String(hash);
        }
        finally
        {
            hmac?.Dispose();
        }
    }
}
