// Plain stand-in for the game's Assembly-CSharp.dll, a host program not served here: only what
// Fixer looks up there, in the current game's signatures.
namespace GameNetcodeStuff
{
    public class PlayerControllerB
    {
        public void KillPlayer(float bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation,
            float positionOffset, bool forceKill)
        {
        }

        public bool HasLineOfSightToPosition(float pos, float width, int range, float proximityAwareness,
            int layerMask) => false;

        public void DropAllHeldItemsAndSyncNonexact()
        {
        }
    }
}

public class SpawnableEnemyWithRarity
{
    public SpawnableEnemyWithRarity(object enemyType, int rarity)
    {
    }
}
