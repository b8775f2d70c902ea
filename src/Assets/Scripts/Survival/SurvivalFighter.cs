using FishNet.Object;

public class SurvivalFighter : NetworkBehaviour
{
}
