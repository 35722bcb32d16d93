using API.Impl.Controllers;


namespace SEEAppInterface.Web.Controllers
{
    // Inherit from base class to be able to determine location using HTTP attributes
    public class DownloadAttachmentController : DownloadAttachmentControllerImpl
    {
    }
}
