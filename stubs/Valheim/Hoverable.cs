// Stand-in for the game (Valheim): Hoverable — something that shows a name and hint when looked at.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
