using API.Impl.Controllers;


namespace SEEAppInterface.Web.Controllers
{
    // Inherit from base class to determine location using HTTP attributes
    public class TestController : TestControllerImpl
    {
    }
}
