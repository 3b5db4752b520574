using RenbeRel.Models;

namespace RenbeRel.Tests
{
    [Collection("Service")]
    public class StartTests
    {
        private readonly ServiceFixture _service;

        public StartTests(ServiceFixture service) => _service = service;

        [Fact]
        public void StartReachesEveryControllerOnceAllAreReady()
        {
            _service.Events.WaitFor<TamperProof>(e => e.Action == "Start");

            // Start is published only when every controller reported ready; AuthenticationManager
            // answers it with the session of the -k token.
            var auth = _service.Events.WaitFor<Authentication>(e => e.State.State == Authentication.AUTHENTICATION_STATE_AUTHENTICATED);
            Assert.Equal(ServiceFixture.LoginToken, auth.State.Token);
        }
    }
}
