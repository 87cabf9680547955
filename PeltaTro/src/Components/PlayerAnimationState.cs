namespace PeltaTro.Components
{
    /// <summary>
    /// Clip indexes of the player's sprite animation (the OpacsAnimation asset).
    /// </summary>
    public enum PlayerAnimationState
    {
        Stand = 0,
        Run,
        Jump,
        BlurredJump,
        Crest,
        SlideLeft,
        SlideRight,
        Fall
    }
}
