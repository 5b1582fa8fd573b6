using System.Collections.Generic;
using System.Web.Http;
using TELVOVIO.OpenCloudPrint.Common;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// Answers WebApiOwinHost.RunClientGetAsync: the program's name and version.
    /// </summary>
    public class ValuesController : ApiController
    {
        public IEnumerable<string> Get()
        {
            return new[] { AppDescriptor.AppName, AppManagementInfo.GetAppVersion };
        }
    }

    /// <summary>
    /// Answers WebApiOwinHost.RunClientPostAsync: the contact it was given.
    /// </summary>
    public class ContactController : ApiController
    {
        public Contact Post(Contact contact)
        {
            return contact;
        }
    }
}
