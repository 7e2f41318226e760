/*
 * Targets the portregister endpoint; posting and error handling come from ApiBase.
 */
namespace TimeRecoderClient.API
{
    class ApiPortRegister : ApiBase
    {
        public override string Path
        {
            get { return "portregister"; }
        }
    }
}
