/*
 * Declares a contract of three string-returning operations, two taking string input.
 */
namespace LanbeNia
{
    public interface IOutlookMobileService
    {
        string SendXms(string xmsData);
        string GetUserInfo(string xmsUser);
        string GetServiceInfo();
    }
}
