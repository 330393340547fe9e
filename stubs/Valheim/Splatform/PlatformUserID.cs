// Stand-in for the game (Valheim): platform user id (Splatform).
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string userID) { m_userID = userID; }
        public override string ToString() => m_userID ?? "";
    }
}
