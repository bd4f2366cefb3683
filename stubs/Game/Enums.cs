// Stand-in for the game's enums (namespace Enums): the stand-in world's short lists of items,
// item types, limbs, damage types and animation events.
namespace Enums
{
    public enum ItemID
    {
        None, Stone, Stick, Banana, Feather, Leaf, Machete, Log, Raft, Wooden_armor,
        QuestItem_Map, Photo_Old, Debug_Cube, Rusty_Can, Golden_Idol
    }

    public enum ItemType
    {
        Invalid, Item, Food, Weapon, Armor, Construction, CampfirePart, QuestItem, EvidenceDocument,
        Photo, OnetimeItem, Animalskin, Junk
    }

    public enum Limb { LArm, RArm, LLeg, RLeg }

    public enum DamageType { None, Cut, Claws }

    public enum AnimEventID { Attack, SideLeftAttack, SideRightAttack, SideHit }
}
