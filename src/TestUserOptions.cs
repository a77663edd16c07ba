/*
 * Settings deciding whether requests run as a fixed test user.
 */
namespace Briraria.Delo.Platform.Storage.Tests.Base
{
    public class TestUserOptions
    {
        public long UserId { get; set; }
        public bool UseTestUser { get; set; }
    }
}
