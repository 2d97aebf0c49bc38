// Plain stand-in for Valheim's radial menu and keyboard settings (Valheim.UI, Valheim.SettingsGui): holders of what
// HearthBird reads and sets, and the hooked methods. Not Valheim.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class ValheimRadialConfig : IRadialConfig
    {
        public string LocalizedName => "";
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) { }
    }

    public class RadialMenuElement : MonoBehaviour { public Func<bool> Interact, CloseOnInteract; }
    public class EmptyElement : RadialMenuElement { }
    public class GroupElement : RadialMenuElement
    {
        public string m_name;
        public Sprite m_icon;
        public void Init(IRadialConfig config, GroupElement parent, RadialBase radial) { m_name = config.LocalizedName; m_icon = config.Sprite; }
    }

    public class RadialData
    {
        public static RadialData SO;
        public GroupElement GroupElement;
    }

    public class RadialBase : MonoBehaviour
    {
        public IRadialConfig CurrentConfig;
        public List<RadialMenuElement> m_elements = new();
        public bool m_closed, m_closedInstantly;
        /// <summary>
        /// ConstructRadial only keeps the list and Close only sets flags; the game builds the
        /// menu's elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructRadial(List<RadialMenuElement> elements) => m_elements = elements;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(bool instant) { m_closed = true; m_closedInstantly = instant; }
    }
}

namespace Valheim.SettingsGui
{
    public class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public KeyCode[] m_blockedButtons;
    }

    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new();
        public int m_keyRows, m_keyCols;
        public Button m_bottomLeftKeyButton, m_bottomRightKeyButton;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupKeys() { }
    }
}
