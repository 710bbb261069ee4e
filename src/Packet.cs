/*
 * Declares the shared enums and one struct for player ranks, dialog kinds, message and
 * update-packet identifiers, and weather. World sends GamePacket and TileDataUpdate messages and
 * sets GameUpdatePacketType values such as SetTile, DropItem and SetOnOffBlockStates on them.
 */
using System;

using Lidgren.Network;

namespace GrowaloneServerV1
{
    public enum PlayerType
    {
        Normal = 0,
        MysticMaxi = 1,
        Developer = 2
    }

    public enum CustomDialogType
    {
        Unknown = 0,
        Register = 1
    }

    /// <summary>
    /// Each value identifies a message kind in raw sends, so changing a number changes what goes on
    /// the wire.
    /// </summary>
    public enum NetMessage
    {
        PingIgnore = 595883667,
        ServerHello = 2142494637,
        GenericText = 591964893,
        GameMessage = 2142092014,
        GamePacket = 893489234,
        WorldLoad = 2089479233,
        InventoryLoad = 1247823945,
        PlayerDataLoad = 328947123,
        WorldSelectLoad = 1234867913,
        ConsoleLog = 1283474567,
        LockApply = 324581234,
        WorldLockApply = 1541401293,
        LogonRequest = 1192580232,
        SetHasGrowTogetherAccount = 1323479238,
        TileDataUpdate = 1347123892
    }
    /// <summary>
    /// World sets these on GameUpdatePacket.packetType. For SetOnOffBlockStates, blockPlaced
    /// carries a bitmask of switch states instead of a block.
    /// </summary>
    public enum GameUpdatePacketType
    {
        MovePlayer = 595883667,
        SetTile = 1995747514,
        SetTileBG = 826754794,
        PlantTree = 1186523950,
        SetGems = 1128478267,

        PlaceTile = 6,
        BreakTile = 898811211,
        BreakBackground = 565094766,
        ActivateItem = 2069656930,
        ChangeRaceStatus = 393002823,
        PlaceBackground = 559474478,
        UseWrench = 1623536116,
        UseItem = 61869138,
        UseLock = 1609219575,
        UsePiston = 1463315124,
        SpawnPlayer = 1426230269,
        RemovePlayer = 23263406,
        SetOnOffBlockStates = -795444078,
        HarvestTree = 2084548164,
        UseDoor = 1931693741,
        DropItem = 919137077,
        CollectItem = 241521700,
        AddItem = 1129576191,
        RemoveItem = 847800657,
        KillPlayer = 164204949,
        SetSpawnpoint = -1283474568,
        SetPlayerSet = 1485619262,
        UseSwitch = 930257793,

        SetClothing = 2126170815,

        SetPlayerBig = -745535812,
        SetOwnPos = -782944960,
        SetModPowers = -1759953555,
    }

    public enum PlayerMoving
    {
        FacingLeft = 1
    }

    public struct ProviderData
    {
        public int growtime;
        public int behaviour;
        public int[] values1;
        public int[] values2;
        public int[] values3;
    }

    /// <summary>
    /// World writes this as one byte and casts the byte straight back on load, so member order
    /// fixes the stored value. Reordering members would change how saved worlds read.
    /// </summary>
    [Serializable]
    public enum WeatherMachine
    {
        Sunny,
        Night,
        Space,
        Monochrome,
        Netherworld,
        END_OF_ENUM
    }
}
