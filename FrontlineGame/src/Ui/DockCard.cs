using Frontline.Core.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Одна карточка строительной полоски: ConstructionDock собирает её части и
    /// обновляет счётчики; карточка сама отвечает на наведение и клик и рисует
    /// наведение, выбор и нехватку денег.
    /// </summary>
    public sealed class DockCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public ConstructionDock Dock;
        public BuildingType Type;
        public UiShape Frame;
        public Color Category;
        public Vector2 BasePos;
        public CanvasGroup Group;
        public RectTransform ThumbRoot;
        public Image Gradient;
        public Image Thumb;
        /// <summary>True while the thumbnail still shows the building icon instead of a picture.</summary>
        public bool ThumbIsIcon = true;
        public Image BadgeIcon;
        public TextMeshProUGUI Count;
        public TextMeshProUGUI Name;
        public Image MoneyIcon;
        public TextMeshProUGUI Cost;
        public Image ClockIcon;
        public TextMeshProUGUI Days;
        public Graphic SelectBar;
        /// <summary>Key of the tab entry animation, apart from the hover lift on the frame.</summary>
        public readonly object AnimKey = new object();

        public bool Hover { get; private set; }
        private bool _poor;
        private bool _selected;

        public void OnPointerEnter(PointerEventData e)
        {
            Dock.CardEnter(this);
            SetHover(true);
        }

        public void OnPointerExit(PointerEventData e)
        {
            Dock.CardExit(this);
            SetHover(false);
        }

        public void OnPointerClick(PointerEventData e)
        {
            UiSound.Play(UiSfx.Click);
            Dock.CardClick(this);
        }

        /// <summary>Lifts the card 4 px and grows it 3 %, with a border in the category colour.</summary>
        public void SetHover(bool on)
        {
            if (Hover == on) return;
            Hover = on;
            UiAnim.Move(Frame.rectTransform, BasePos + (on ? new Vector2(0, 4) : Vector2.zero), 0.12f);
            UiAnim.Scale(Frame.rectTransform, on ? 1.03f : 1f, 0.12f);
            Frame.BorderColor = on ? Category : UiTheme.Line;
        }

        public void SetSelected(bool on)
        {
            if (_selected == on) return;
            _selected = on;
            SelectBar.gameObject.SetActive(on);
        }

        /// <summary>Dims the picture and the name while the treasury cannot pay for the building.</summary>
        public void SetPoor(bool poor)
        {
            if (_poor == poor) return;
            _poor = poor;
            Name.color = poor ? UiTheme.TextDim : UiTheme.Text;
            ApplyThumbTint();
        }

        /// <summary>An icon takes the category colour, a picture stays white; both at half strength when poor.</summary>
        public void ApplyThumbTint()
        {
            Color c = ThumbIsIcon ? Category : Color.white;
            Thumb.color = _poor ? new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a) : c;
        }
    }
}
