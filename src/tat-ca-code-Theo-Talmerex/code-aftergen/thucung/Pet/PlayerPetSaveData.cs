using System;
using System.Collections.Generic;

namespace GameSave
{
    /// <summary>Một con thú cưng người chơi sở hữu (lưu trong JSON thú cưng của tài khoản).</summary>
    [Serializable]
    public class PlayerPetData
    {
        public string id;               // GUID riêng của con này
        public string petId;            // loài: Resources/Pets/<petId> (PetBaseData)
        public int starLevel = 1;
        public int currentLevel = 1;
        public int currentExp;
        public bool isFollowing;
        public int totalMatches;
        public int totalWins;
        // Thanh tẩy: hệ số từng chỉ số (phần nghìn) + bậc thanh tẩy (0 = chưa)
        public int thanhTayHp;
        public int thanhTayAtk;
        public int thanhTayDef;
        public int thanhTayBac;
        // Chỉ số cộng thẳng (công / thủ / máu) từ vật phẩm dùng cho thú
        public int hnHp;
        public int hnAtk;
        public int hnDef;
    }

    /// <summary>Toàn bộ thú cưng của người chơi + con đang đi theo.</summary>
    [Serializable]
    public class PlayerPetSystemSaveData
    {
        public string activePetId = "";
        public List<PlayerPetData> pets = new List<PlayerPetData>();
    }
}
