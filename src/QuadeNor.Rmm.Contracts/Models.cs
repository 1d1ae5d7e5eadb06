/*
 * Records carrying a signed job, and a job's result keyed by its nonce.
 */
namespace QuadeNor.Rmm.Contracts;

public record SignedJob(string Payload,string Signature);
public record JobResultRequest(string Nonce,bool Success,string Message);
