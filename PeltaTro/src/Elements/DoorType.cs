/*
 * Names the kinds of door, each with a fixed integer value.
 */
namespace PeltaTro.Elements
{
    public enum DoorType
    {
        StartGameDoor = 0,
        QuitGameDoor = 1,
        CreditsDoor = 2,
        OptionsDoor = 3,
        PurchaseDoor = 4,
        LoadGameDoor = 5,
        ExtrasDoor = 6
    }
}
