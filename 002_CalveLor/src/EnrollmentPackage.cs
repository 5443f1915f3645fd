/*
 * Holds the fields of a device enrollment package and performs no validation or expiry checks.
 */
namespace CalveLor {
 internal sealed class EnrollmentPackage {
  public int FormatVersion { get; set; }
  public string Ticket{get;set;}
  public string DeviceName{get;set;}
  public string ExpectedMachineName{get;set;}
  public string ExpectedIp{get;set;}
  public long ExpiresAt{get;set;}
 }
}
