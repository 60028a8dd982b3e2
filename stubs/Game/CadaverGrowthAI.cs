// Stands in for the game's own fungal growth enemy (CadaverGrowthAI): its presence alone stops the
// mod's enemy from running.
public class CadaverGrowthAI : EnemyAI
{
}
