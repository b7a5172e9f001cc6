// Stand-in for the game's entity states (EntityStates): each state the plug-in names, with the fields it
// reads. A new state is created with the values the catalog configures for it.
using System;
using RoR2;
using RoR2.Skills;

namespace EntityStates
{
    public class EntityState
    {
        public EntityState() => EntityStateCatalog.InitializeStateFields(this);
    }

    public class BaseState : EntityState { }

    /// <summary>
    /// The game's struct keeps a type name and resolves it through stateType; this one stores the
    /// Type itself.
    /// </summary>
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;

        public Type stateType { get; set; }
    }

    // The skills a state puts over the body's slots while it runs.
    public class SkillStateOverrideData
    {
        public SkillDef primarySkillOverride;
        public SkillDef secondarySkillOverride;
        public SkillDef utilitySkillOverride;
        public SkillDef specialSkillOverride;
    }
}

namespace EntityStates.Railgunner.Scope
{
    public abstract class BaseActive : BaseState
    {
        public SkillDef primaryOverride;
    }

    public class ActiveScopeHeavy : BaseActive { }

    public class ActiveScopeLight : BaseActive { }

    public class WindUpScopeHeavy : BaseState { }

    public class WindUpScopeLight : BaseState { }
}

namespace EntityStates.Railgunner.Weapon
{
    public class BaseFireSnipe : BaseState
    {
        public bool queueReload;
    }

    public class ChargeSnipeSuper : BaseState { }

    public class ChargeSnipeCryo : BaseState { }
}

namespace EntityStates.Railgunner.Backpack
{
    public class ChargedSuper : BaseState
    {
        public SkillDef primaryOverride;
    }

    public class ChargedCryo : BaseState
    {
        public SkillDef primaryOverride;
    }
}

namespace EntityStates.Railgunner.Reload
{
    public class Reloading : BaseState
    {
        public SkillDef primaryOverride;
    }
}

namespace EntityStates.Drifter
{
    public class AimRepossess : BaseState { }

    public class ChargeTornadoSlam : BaseState { }

    public class TornadoSlam : BaseState
    {
        public SkillDef primaryOverride;
    }
}

namespace EntityStates.Drifter.Bag
{
    public class BaggedObject : BaseState
    {
        public SkillDef primaryOverride;
        public SkillDef utilityOverride;
    }
}

namespace EntityStates.Huntress
{
    public class BeginArrowSnipe : BaseState { }

    public class AimArrowSnipe : BaseState
    {
        public static SkillDef primarySkillDef;
    }
}

namespace EntityStates.Captain.Weapon
{
    public class SetupAirstrike : BaseState
    {
        public static SkillDef primarySkillDef;
    }
}

namespace EntityStates.DroneTech
{
    public class DroneLeap : BaseState { }

    public class ParkourState : BaseState
    {
        public static SkillDef overrideSkill;
    }
}

namespace EntityStates.Enforcer
{
    public class ProtectAndServeBaseState : BaseState { }

    public class FireTearGasGrenade : BaseState { }
}

namespace EntityStates.Acolyte
{
    public class EnterBodySwap : BaseState { }
}

namespace EntityStates.Chef
{
    public class YesChef : BaseState { }
}

namespace EntityStates.VoidSurvivor.CorruptMode
{
    public class CorruptMode : BaseState
    {
        public SkillDef primaryOverrideSkillDef;
        public SkillDef secondaryOverrideSkillDef;
        public SkillDef utilityOverrideSkillDef;
        public SkillDef specialOverrideSkillDef;
    }
}
