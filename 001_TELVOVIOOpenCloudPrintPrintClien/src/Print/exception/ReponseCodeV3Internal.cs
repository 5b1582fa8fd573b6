namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.exception
{
    /// <summary>
    /// Messages of the codes in the replies to "taskID" telegrams.
    /// </summary>
    public static class ReponseCodeV3Internal
    {
        /// <summary>
        /// 401: missing fields, a format whose {0} takes the field names (",templateCode,printData");
        /// any other code: an internal error.
        /// </summary>
        public static string ResponseMessageByCode(int code)
        {
            return code == 401 ? "缺少必填字段{0}" : "内部错误";
        }
    }
}
