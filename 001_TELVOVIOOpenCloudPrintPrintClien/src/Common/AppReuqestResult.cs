namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Wms api私有请求结果
    /// </summary>
    public class AppReuqestResult
    {
    }
}
