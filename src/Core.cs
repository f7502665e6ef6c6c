/*
 * Enumerations for game screens, combat stances, difficulty levels and enemy types.
 */
namespace Jalrotec
{
    public enum GameMode { Title, Prologue, Playing, Shop, Paused, Dead, Victory, Gallery, Opening }
    public enum Stance { Hard, Soft, Swift }
    public enum Difficulty { Begin, Normal, Hell }
    public enum EnemyKind { Ghoul, Skeleton, Gargoyle, ZombieLord }
}
