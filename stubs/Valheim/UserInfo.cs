// Stand-in for the game (Valheim): the sender of a chat message.
public class UserInfo
{
    public string Name = "";
    public Splatform.PlatformUserID UserId;
}
