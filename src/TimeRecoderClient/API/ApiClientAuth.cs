/*
 * Targets the clientauth endpoint; posting and error handling come from ApiBase.
 */
namespace TimeRecoderClient.API
{
    class ApiClientAuth : ApiBase
    {
        public override string Path
        {
            get { return "clientauth"; }
        }
    }
}
