// Stand-in for the game's HUD (RoR2.UI): the skill icons of the local player's four slots and the game's text component.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
    }

    // Shows its skill's icon and, for a skill with more than one charge, the stock.
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;
        public TextMeshProUGUI stockText;

        void Update()
        {
            if (!targetSkill) return;
            if (iconImage) iconImage.sprite = targetSkill.icon;
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
        }
    }

    // Follows the target master's current body and points each icon at its slot.
    public class HUD : MonoBehaviour
    {
        public CharacterMaster targetMaster;
        public SkillIcon[] skillIcons = new SkillIcon[0];

        void Update()
        {
            BindSkills();
        }

        public void BindSkills()
        {
            var body = targetMaster ? targetMaster.GetBody() : null;
            var locator = body ? body.skillLocator : null;
            for (int i = 0; i < skillIcons.Length; i++)
            {
                if (!skillIcons[i]) continue;
                skillIcons[i].targetSkill = !locator ? null
                    : i == 0 ? locator.primary : i == 1 ? locator.secondary : i == 2 ? locator.utility : locator.special;
            }
        }
    }
}
