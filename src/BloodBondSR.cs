/*
 * On wake, gives this object and every collider's object, inactive included, one fixed name.
 */
using UnityEngine;

public class BloodBondSR: MonoBehaviour
{
    void Awake()
    {
        var newName = "Ammo_69_CashMoney_D100(Clone)";
        gameObject.name = newName;
        foreach (var col in GetComponentsInChildren<Collider>(true))
        {
            col.gameObject.name = newName;
        }
    }
}
