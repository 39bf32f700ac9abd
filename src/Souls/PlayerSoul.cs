/*
 * A concrete Soul asset with no members of its own, created from the asset menu.
 */
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Souls
{
    [CreateAssetMenu(fileName = "Soul", menuName = "Configs/Soul")]
    public class PlayerSoul : Soul
    {
        
    }
}
