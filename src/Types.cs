/*
 * Declares five crafting stations and fourteen operation kinds as enumerations.
 */
namespace RevivalStone {
    internal enum Station { Workbench, Forge, BlackForge, ArtisanTable, GaldrTable }
    internal enum Op {
        Open, Withdraw, Start, Cancel, Finish, Arrived, Paid, Available, Closed,
        Channel, Stop, Return, Charge, Celebrate
    }
}
