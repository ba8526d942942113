/*
 * Seals a 32-byte vault key under a password: PBKDF2-SHA256 with a random salt derives an AES-GCM
 * key, and the vault id is bound as associated data. WriteNew stores the envelope as JSON once,
 * and Read checks its shape so Unwrap can re-derive the key and open it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PebbleTape.Storage;

internal sealed record PasswordEnvelope(int Version,string VaultId,int Iterations,string Salt,string Nonce,string WrappedKey,string Tag)
{ private const int KdfIterations=600_000;
  /// <summary>
  /// The 12 minimum counts UTF-16 chars, while the cap counts UTF-8 encoded bytes.
  /// </summary>
  public static void ValidatePassword(string password){if(password.Length<12||Encoding.UTF8.GetByteCount(password)>1024)throw new ArgumentException("Use a password or passphrase with at least 12 characters, up to 1,024 UTF-8 bytes.");}
  /// <summary>
  /// Because VaultId is in the associated data, a changed VaultId makes Unwrap fail tag
  /// verification.
  /// </summary>
  byte[] AssociatedData()=>Encoding.UTF8.GetBytes("PebbleTape/vault/1/"+VaultId);
  /// <summary>
  /// 32 bytes is the AES-256 key size, and the password bytes are wiped even if derivation throws.
  /// </summary>
  static byte[] Derive(string password,byte[] salt){var p=Encoding.UTF8.GetBytes(password);try{return Rfc2898DeriveBytes.Pbkdf2(p,salt,KdfIterations,HashAlgorithmName.SHA256,32);}finally{CryptographicOperations.ZeroMemory(p);}}
  /// <summary>
  /// The envelope is built before encrypting so its AssociatedData exists, and key must be exactly
  /// 32 bytes to match cipher.
  /// </summary>
  public static PasswordEnvelope Wrap(string password,byte[] key,string id){ValidatePassword(password);var salt=RandomNumberGenerator.GetBytes(16);var nonce=RandomNumberGenerator.GetBytes(12);var pkey=Derive(password,salt);var cipher=new byte[32];var tag=new byte[16];var e=new PasswordEnvelope(1,id,KdfIterations,Convert.ToBase64String(salt),Convert.ToBase64String(nonce),"","");
   try{using var g=new AesGcm(pkey,16);g.Encrypt(nonce,key,cipher,tag,e.AssociatedData());return e with{WrappedKey=Convert.ToBase64String(cipher),Tag=Convert.ToBase64String(tag)};}
   finally{CryptographicOperations.ZeroMemory(pkey);}}
  public byte[] Unwrap(string password){ValidateStructure();if(Encoding.UTF8.GetByteCount(password)>1024)throw new CryptographicException("Invalid password length.");
   var salt=Convert.FromBase64String(Salt);var nonce=Convert.FromBase64String(Nonce);var wrapped=Convert.FromBase64String(WrappedKey);var tag=Convert.FromBase64String(Tag);if(salt.Length!=16||nonce.Length!=12||wrapped.Length!=32||tag.Length!=16)throw new CryptographicException("Invalid vault header.");
   var pkey=Derive(password,salt);var key=new byte[32];
   // A wrong password or an altered field makes Decrypt throw, and key is wiped before the
   // exception propagates.
   try{using var g=new AesGcm(pkey,16);g.Decrypt(nonce,wrapped,tag,key,AssociatedData());return key;}
   catch{CryptographicOperations.ZeroMemory(key);throw;}finally{CryptographicOperations.ZeroMemory(pkey);}}
  /// <summary>
  /// Null checks run before decoding, and bad Base64 throws FormatException instead.
  /// </summary>
  void ValidateStructure(){if(Version!=1||Iterations!=KdfIterations||!Guid.TryParseExact(VaultId,"N",out _)||Salt is null||Nonce is null||WrappedKey is null||Tag is null||Convert.FromBase64String(Salt).Length!=16||Convert.FromBase64String(Nonce).Length!=12||Convert.FromBase64String(WrappedKey).Length!=32||Convert.FromBase64String(Tag).Length!=16)throw new CryptographicException("Invalid vault header.");}
  /// <summary>
  /// File size is capped before reading, and a JSON null is rejected.
  /// </summary>
  public static PasswordEnvelope Read(string path){if(!File.Exists(path)||new FileInfo(path).Length>4096)throw new IOException("Vault header is missing or invalid.");var e=JsonSerializer.Deserialize<PasswordEnvelope>(File.ReadAllText(path))??throw new JsonException("Invalid vault header.");e.ValidateStructure();return e;}
  /// <summary>
  /// CreateNew refuses an existing file, and Flush(true) pushes the bytes to disk.
  /// </summary>
  public void WriteNew(string path){using var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(f,this);f.Flush(true);} }

/// <summary>
/// One message covers both a wrong password and a damaged vault.
/// </summary>
public sealed class VaultAccessException:Exception{public VaultAccessException():base("The timeline could not be unlocked. Check your password. A damaged or unavailable vault also cannot be unlocked.") {}}
