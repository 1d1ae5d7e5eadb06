/*
 * Plain records for device enrollment requests and responses, and for disk and network details.
 */
namespace QuadeNor.Rmm.Contracts;

public record EnrollRequest(string Token, string ComputerName);

public record EnrollResponse(Guid DeviceId, Guid TenantId, string Credential, string JobPublicKey);

public record DiskInfo(string Name, long TotalBytes, long FreeBytes);

public record NetworkInfo(string Name, string[] Addresses);
