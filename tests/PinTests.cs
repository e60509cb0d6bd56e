/*
 * Changes the user PIN (type "1") and the SO PIN (type "0") of the fixture token through function
 * 13 and checks each change with function 14's login. Every case puts the old PIN back at the end,
 * so later tests on the shared token still find the known PINs.
 */
using Xunit;

namespace Tests
{
    public class PinTests : IClassFixture<SoftHsm>
    {
        private readonly SoftHsm hsm;

        public PinTests(SoftHsm hsm)
        {
            this.hsm = hsm;
        }

        private int Login(string pin, string type)
        {
            // Code 1 means the login succeeded and -1 that the PIN was rejected.
            return (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, pin, type)["code"];
        }

        [Theory]
        [InlineData(SoftHsm.UserPin, "1")]
        [InlineData(SoftHsm.SoPin, "0")]
        public void ChangePinReplacesThePinOfThatUser(string pin, string type)
        {
            Assert.Equal(1, (int)SoftHsm.Handle(13, SoftHsm.Library, hsm.Serial, pin, "24682468", type)["code"]);
            Assert.Equal(1, Login("24682468", type));
            Assert.Equal(-1, Login(pin, type));

            // A wrong old PIN fails at login; the same PIN twice is refused before the token is used.
            Assert.Equal(-1, (int)SoftHsm.Handle(13, SoftHsm.Library, hsm.Serial, pin, "13571357", type)["code"]);
            Assert.Equal(0, (int)SoftHsm.Handle(13, SoftHsm.Library, hsm.Serial, "24682468", "24682468", type)["code"]);

            Assert.Equal(1, (int)SoftHsm.Handle(13, SoftHsm.Library, hsm.Serial, "24682468", pin, type)["code"]);
            Assert.Equal(1, Login(pin, type));
        }
    }
}
