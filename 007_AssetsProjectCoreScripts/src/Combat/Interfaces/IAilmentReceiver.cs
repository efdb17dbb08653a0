namespace Assets.Project.Core.Scripts.Combat.Interfaces
{
    public interface IAilmentReceiver
    {
        void AddPoison(float buildup);
    }

    public interface IPoisonExposureReceiver
    {
        void ReceivePoisonExposure(float buildup, float damage);
    }

    /// <summary>Builds frost in the cold; a warmth source melts it.</summary>
    public interface IFrostReceiver
    {
        bool IsWarm { get; }
        void AddFrost(float buildup);
        void Warm(float perSecond, float dt);
    }
}
