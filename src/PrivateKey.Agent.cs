/*
 * Stores the agent's RSA private key encrypted for the current user, on top of the string that
 * base.Encrypt produces. Encrypt protects its UTF-8 bytes and stores the entropy and the
 * ciphertext as two base64 parts joined by a tab. Decrypt splits at that tab and reverses each
 * step.
 */
using System.Linq;
using System.Text;
using QuabeNix.Data;
using QuabeNix.AllaLia;

namespace QuabeNix.ZALVOTOInventory
{
  internal class AgentPrivateKey : BasePrivateKey
  {
    public AgentPrivateKey()
        : base(DatabaseManager.Current)
    {
    }

    protected override string Encrypt(RsaPrivateKey key)
    {
      var data = base.Encrypt(key).Utf8Encode();

      byte[] entropy;
      // Program.QA is tried first, and a null result falls back to per-user protection.
      data = Program.QA.EncryptForUser(data, out entropy) ??
             Encryption.ProtectForUser(data, out entropy);
      return entropy.Base64Encode() + "\t" + data.Base64Encode();
    }

    protected override string Decrypt(string encrypted)
    {
      // A value without a tab is not in this format and yields null.
      if (!encrypted.Contains('\t'))
        return null;

      var base64Entropy = encrypted.SubstringBefore("\t");
      var entropy = base64Entropy.Base64Decode();
      var base64 = encrypted.SubstringAfter("\t");

      var result = base64.Base64Decode();
      result = Program.QA.DecryptForUser(result, entropy) ??
               Encryption.UnprotectForUser(result, entropy);

      var resultString = Encoding.UTF8.GetString(result);

      return base.Decrypt(resultString);
    }
  }
}
