// Stand-in for the game's own classes that the plug-in reads and patches: the factory data, cargo
// paths and belts, cargo monitors, blueprint building parameters and the monitor window. Each
// method body is the game's part only; what the plug-in adds comes through its patches.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class GameMain
{
    public static long gameTick;
    public static GameData data;
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
}

public class PlanetFactory
{
    public int planetId;
    public CargoTraffic cargoTraffic;
    public EntityData[] entityPool;
}

public struct EntityData
{
    public int id;
    public int monitorId;
}

public class CargoTraffic
{
    public MonitorComponent[] monitorPool;
    public int monitorCursor;
    public BeltComponent[] beltPool;
    public int beltCursor;
    public CargoPath[] pathPool;

    public CargoPath GetCargoPath(int pathId) => pathPool[pathId];

    /// <summary>The game's load of a factory's traffic: takes the pools of the loaded copy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(CargoTraffic loaded)
    {
        monitorPool = loaded.monitorPool;
        monitorCursor = loaded.monitorCursor;
        beltPool = loaded.beltPool;
        beltCursor = loaded.beltCursor;
        pathPool = loaded.pathPool;
    }
}

public struct MonitorComponent
{
    public int id;
    public int entityId;
    public int targetBeltId;
}

public struct BeltComponent
{
    public int id;
    public int speed;
    public int segPathId;
}

public class CargoPath
{
    public byte[] buffer;
    public int pathLength;
    public CargoContainer cargoContainer;
    /// <summary>How many ticks this path has moved, so a run can read how much the belt carried.</summary>
    public int ticksMoved;

    /// <summary>Moves everything on the path one byte along, wrapping round at the end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        byte last = buffer[pathLength - 1];
        Array.Copy(buffer, 0, buffer, 1, pathLength - 1);
        buffer[0] = last;
        ticksMoved++;
    }
}

public class CargoContainer
{
    public Cargo[] cargoPool;
    public int cursor;
}

public struct Cargo
{
    public byte stack;
}

public enum BuildingType { None, Monitor }

/// <summary>
/// A building's settings as a blueprint holds them. The game's own fields are every slot but 15
/// and 16, which the game leaves alone.
/// </summary>
public class BuildingParameters
{
    public BuildingType type;
    public int[] parameters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyFromFactoryObject(int objectId, PlanetFactory factory)
    {
        type = factory.entityPool[objectId].monitorId != 0 ? BuildingType.Monitor : BuildingType.None;
        parameters = new int[128];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToParamsArray(ref int[] data, ref int count)
    {
        data = new int[parameters.Length];
        CopyGameSlots(parameters, data);
        count = data.Length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FromParamsArray(int[] data)
    {
        parameters = new int[data.Length];
        CopyGameSlots(data, parameters);
    }

    /// <summary>Succeeds on a monitor entity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory) =>
        factory.entityPool[objectId].monitorId != 0;

    /// <summary>A new building from a blueprint; the game's own set-up of it is left out here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int arg1, int arg2, int[] parameters,
        string text, PlanetFactory factory)
    {
    }

    private static void CopyGameSlots(int[] from, int[] to)
    {
        for (int i = 0; i < from.Length; i++)
            if (i != 15 && i != 16) to[i] = from[i];
    }
}

/// <summary>The game's cargo monitor window, bound to one monitor at a time.</summary>
public class UIMonitorWindow : MonoBehaviour
{
    public RectTransform monitorWindowRect;
    public CargoTraffic cargoTraffic;
    public PlanetFactory factory;
    public int monitorId;
    public InputField cargoFlowInputField;
    public Text periodText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMonitorIdChange()
    {
    }
}
