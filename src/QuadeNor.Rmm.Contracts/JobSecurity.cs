/*
 * Signs job payloads as JSON using RSA-PSS with SHA-256, and checks them before use. Verify first
 * checks the signature over the exact payload string. It then deserializes that string and checks
 * tenant, device, expiry, creation time, the command and the nonce.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadeNor.Rmm.Contracts;

public static class JobCrypto
{
  public static SignedJob Sign(JobPayload payload,RSA key)
  {
    var json=JsonSerializer.Serialize(payload);
    var sig=Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(json),HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
    return new(json,sig);
  }

  public static JobPayload Verify(SignedJob job,string publicKey,Guid tenantId,Guid deviceId,DateTime utcNow)
  {
    using var rsa=RSA.Create(); rsa.ImportFromPem(publicKey);
    // The signature covers the JSON text as sent, so it is checked against job.Payload directly
    // rather than against a re-serialized object.
    var valid=rsa.VerifyData(Encoding.UTF8.GetBytes(job.Payload),Convert.FromBase64String(job.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
    if(!valid) throw new CryptographicException("Invalid job signature.");

    var p=JsonSerializer.Deserialize<JobPayload>(job.Payload)??throw new CryptographicException("Invalid job payload.");
    // A creation time up to two minutes after utcNow passes: at 10:00, 10:02 is accepted but
    // 10:02:01 is rejected; an expiry equal to utcNow is rejected.
    if(p.TenantId!=tenantId||p.DeviceId!=deviceId||p.ExpiresUtc<=utcNow
       ||p.CreatedUtc>utcNow.AddMinutes(2)||!Commands.IsSupported(p.Command)||string.IsNullOrWhiteSpace(p.Nonce))
      throw new CryptographicException("Job scope, time, or command is invalid.");
    return p;
  }
}
