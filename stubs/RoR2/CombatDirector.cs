// Stand-in for the game's combat director: each fixed update (through the FixedUpdate hook) its
// money waves earn it credits (through the DirectorMoneyWave.Update hook), a credit a second at
// difficulty 1.
using UnityEngine;

namespace RoR2
{
    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public DirectorMoneyWave[] moneyWaves = { new DirectorMoneyWave() };

        private void FixedUpdate() => On.RoR2.CombatDirector.fixedUpdate.Chain<On.RoR2.CombatDirector.orig_FixedUpdate>(self =>
        {
            float difficulty = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            foreach (DirectorMoneyWave wave in self.moneyWaves)
            {
                self.monsterCredit += wave.Update(Time.fixedDeltaTime, difficulty);
            }
        }, (hook, next) => self => hook(next, self))(this);

        public class DirectorMoneyWave
        {
            public float multiplier = 1f;

            public float Update(float deltaTime, float difficultyCoefficient) => On.RoR2.CombatDirector.DirectorMoneyWave.update.Chain<On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update>((self, time, difficulty) => time * self.multiplier * difficulty, (hook, next) => (self, time, difficulty) => hook(next, self, time, difficulty))(this, deltaTime, difficultyCoefficient);
        }
    }
}
