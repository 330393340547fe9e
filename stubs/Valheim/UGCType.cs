// Stand-in for the game (Valheim): kinds of user-generated text for the word filter.
public enum UGCType
{
    CharacterName
}
