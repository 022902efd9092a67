using System;
using NordeBex.ClientLib;
using NordeBex.ClientLib.UserService;
using ServiceStandIn;
using Xunit;

namespace Calbedex.Tests
{
    /// <summary>
    /// 003's sign-in against the service stand-in, over BaseClient and the XML serializer.
    /// </summary>
    public class LoginTests : IDisposable
    {
        readonly StandInServer server;

        public LoginTests()
        {
            server = StandIn.Start();
            // The address is shared static state, so it must be set before any Login call or the
            // calls go elsewhere.
            ServiceConnection.UserServiceAddress = server.BaseUrl + "id/service.aspx";
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void PasswordSignInReturnsAnAuthThatSignsInAgain()
        {
            Login.User user = Login.GetUser("anna.berg@example.com", "Harbour-2024");

            Assert.Equal("Berg", user.LastName);
            Assert.StartsWith("anna.berg@example.com:", user.Auth);
            // Signing in again with only the returned auth yields the same user ID, so the auth
            // stands in for the password.
            Assert.Equal(user.ID, Login.GetUser(user.Auth).ID);
        }

        [Theory]
        [InlineData("anna.berg@example.com", "Harbour-2025", typeof(Login.LoginPasswordException))]
        [InlineData("nobody@example.com", "Harbour-2024", typeof(Login.LoginUserException))]
        [InlineData("new.user@example.com", "Pending-77", typeof(Login.LoginValidationException))]
        public void RefusedSignInsBecomeTheirLoginExceptions(string email, string password, Type expected)
        {
            Assert.Throws(expected, () => Login.GetUser(email, password));
        }

        [Fact]
        public void SuperUserAuthReadsBackUserAndMetaData()
        {
            // The first argument joins the user and the super admin with a colon, so the reply
            // names the super admin in MetaData.
            string auth = Login.GetAuth("anna.berg@example.com:admin@example.com", "Admin-Root-9");

            ResponseLoginAuthentication reply = new BackendServiceClient(ServiceConnection.UserServiceAddress).GetUserFromAuth(auth);

            Assert.Equal("6f1c2a9e-3b7d-4e15-9a61-0c8e2f4b7d10", reply.User.Guid);
            Assert.Equal(new DateTime(2021, 3, 4, 9, 0, 0, DateTimeKind.Utc), reply.User.Created);
            Assert.Equal("admin@example.com", reply.MetaData.SuperAdminUser.EMail);
            Assert.Equal(auth, reply.Auth);
        }
    }
}
