using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's small game world: one planet factory with two belts of speed 1, belt i on cargo
    /// path i full of cargo, watched by the cargo monitor i on entity i + 2; and the game's monitor
    /// window, with what a player does in it.
    /// </summary>
    public class World
    {
        public readonly PlanetFactory factory;
        public readonly CargoTraffic traffic;
        public readonly byte stack;
        public UIMonitorWindow window;

        public World(int planetId, byte stack = 1)
        {
            this.stack = stack;
            traffic = new CargoTraffic
            {
                monitorPool = new MonitorComponent[3], monitorCursor = 3,
                beltPool = new BeltComponent[3], beltCursor = 3,
                pathPool = new CargoPath[3]
            };
            factory = new PlanetFactory { planetId = planetId, cargoTraffic = traffic, entityPool = new EntityData[5] };
            for (int i = 1; i <= 2; i++)
            {
                factory.entityPool[i] = new EntityData { id = i };
                factory.entityPool[i + 2] = new EntityData { id = i + 2, monitorId = i };
                traffic.beltPool[i] = new BeltComponent { id = i, speed = 1, segPathId = i };
                traffic.monitorPool[i] = new MonitorComponent { id = i, entityId = i + 2, targetBeltId = i };
                traffic.pathPool[i] = NewPath(stack);
            }
            GameMain.data = new GameData { factories = new[] { factory }, factoryCount = 1 };
        }

        /// <summary>100 bytes with a cargo every 10: the marker 250, then the id's base-100 digits plus one.</summary>
        private static CargoPath NewPath(byte stack)
        {
            var path = new CargoPath
            {
                buffer = new byte[100], pathLength = 100,
                cargoContainer = new CargoContainer { cargoPool = new Cargo[11], cursor = 11 }
            };
            for (int id = 1; id <= 10; id++)
            {
                path.cargoContainer.cargoPool[id].stack = stack;
                int at = (id - 1) * 10;
                path.buffer[at] = 250;
                path.buffer[at + 1] = (byte)(id + 1);
                path.buffer[at + 2] = path.buffer[at + 3] = path.buffer[at + 4] = 1;
            }
            return path;
        }

        /// <summary>Each game tick: the tick count, a frame of the plug-in, then every cargo path.</summary>
        public void Run(GameObject host, int ticks)
        {
            for (int t = 0; t < ticks; t++)
            {
                GameMain.gameTick++;
                host.SendMessage("Update");
                for (int p = 1; p < traffic.pathPool.Length; p++) traffic.pathPool[p].Update();
            }
        }

        /// <summary>Opens the monitor window on a monitor as the game does.</summary>
        public UIMonitorWindow OpenWindow(int monitorId)
        {
            if (window == null)
            {
                var go = new GameObject("UIMonitorWindow", typeof(RectTransform), typeof(UIMonitorWindow));
                window = go.GetComponent<UIMonitorWindow>();
                window.monitorWindowRect = (RectTransform)go.transform;
                window.periodText = new GameObject("period", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                window.cargoFlowInputField = new GameObject("cargo-flow", typeof(RectTransform), typeof(InputField))
                    .GetComponent<InputField>();
            }
            window.factory = factory;
            window.cargoTraffic = traffic;
            window.monitorId = monitorId;
            window._OnOpen();
            return window;
        }

        public Transform Strip(string child) => window.monitorWindowRect.Find("BeltThrottlePanel").Find(child);

        public InputField RateField => Strip("btRate").GetComponent<InputField>();
        public string SwitchText => Strip("btSwitch").Find("btText").GetComponent<Text>().text;
        public string UnitText => Strip("btText_unit").GetComponent<Text>().text;
        public string HintText => Strip("btText_hint").GetComponent<Text>().text;

        /// <summary>Types into the strip's rate field and ends the edit.</summary>
        public void TypeRate(string text)
        {
            RateField.text = text;
            RateField.onEndEdit.Invoke(RateField.text);
        }

        public void ClickSwitch() => Strip("btSwitch").GetComponent<Button>().onClick.Invoke();
    }
}
