/*
 * Server race that reports itself as not live and as FTUE, and whose Start override does nothing.
 */
namespace QuaroLia
{
  public class FTUERace : ServerRace
  {
    public override bool LiveMatch { get { return false; } }
    public override bool IsFtue { get { return true; } }
    public FTUERace(F1ServerRaceInitializationObject init) : base(init){}

    public override void Start()
    {
      return;
    }
  }
}
