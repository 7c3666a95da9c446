/// <summary>
/// Tutorial stages valued 0–10: a first-time prompt, seven intro steps, a dual intro, then
/// Complete.
/// </summary>
public enum TutorialStage : byte
{
    None          = 0,
    FirstTimePrompt = 1,
    IntroMovement = 2,
    IntroBreaker  = 3,
    IntroDamage   = 4,
    IntroEnergy   = 5,
    IntroLaunch   = 6,
    IntroCrown    = 7,
    IntroDone     = 8,
    DualIntro     = 9,
    Complete      = 10,
}
