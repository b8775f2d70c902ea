/// <summary>
/// Three wanderer reward kinds; CrimeReduce is the zero default.
/// </summary>
public enum WandererRewardType
{

    CrimeReduce,

    Gold,

    SecretGift
}
