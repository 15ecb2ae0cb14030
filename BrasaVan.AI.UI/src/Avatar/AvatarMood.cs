namespace BrasaVan.AI.UI.Avatar;

/// <summary>Zaki's expression, set by the chat view model as a turn starts and ends.</summary>
public enum AvatarMood
{
    Idle,
    Happy,
    Thinking,
    Concerned,
    Error,
}
