namespace Halfling.Gui.Animation;

/// <summary>
/// Collects the weighted values influencers give properties during one animation pass.
/// </summary>
public interface IAnimPropertyValues {

    void AddValue(IAnimPropertyType propertyType, float value, float weight);
}
