// Stand-in for the game's loadout choice on a skill slot (RoR2.GenericSkill.SetBaseSkill): the variant the
// player picked at character select becomes the slot's skill. The host calls it to play that choice.
using RoR2.Skills;

namespace RoR2
{
    public partial class GenericSkill
    {
        public void SetBaseSkill(SkillDef newSkillDef) { if (newSkillDef) AssignSkill(newSkillDef); }
    }
}
