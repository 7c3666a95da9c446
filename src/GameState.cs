/// <summary>
/// Match flow states from Home through Playing and Paused to GameOver.
/// </summary>
public enum GameState : byte
{
    Home = 0,
    Starting = 1,
    Playing = 2,
    Paused = 3,
    GameOver = 4
}
