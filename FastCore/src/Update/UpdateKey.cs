namespace Fast.Core.Update;

// The public key the update manifest's signature is checked against before
// anything is unpacked.
public static class UpdateKey
{
    /// <summary>
    /// Changing this key makes every manifest signed for the old key fail the check.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbSs/C/djH0zA+Nr8kuA5X7FIShJh0q4qoWbu/5qdE7TqctX5CeO0VEavWZo2MuWdt+0Tz7KTNho2zT9kquuwig==";
}
