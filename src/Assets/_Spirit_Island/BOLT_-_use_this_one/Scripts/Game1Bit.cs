// Không gian tên Game1Bit: PlayerStats (file bên cạnh) `using Game1Bit;` nhưng không dùng kiểu nào trong đó.
namespace Game1Bit
{
}
