/*
 * Polls a local HTTP endpoint every half second for reaction JSON and, when it carries a SMILES
 * string different from the last one seen, replays that reaction as an animation. Pooled atoms are
 * placed at reactant positions, and grey cylinders are drawn for permanent bonds. Atoms then ease
 * toward their product positions over animationDuration seconds, while yellow cylinders for new
 * bonds appear at 70% progress and grow to full thickness. Bonds locate their atoms by index into
 * activeAtoms, so the order of atoms, product_atoms and every bond index in the JSON must agree.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Networking;
using System.Linq;

namespace JALNORIO.SOLTETO
{
    public class DA_ReactionSpawner : MonoBehaviour
    {
        [Header("視覺與動畫設定")]
        [SerializeField] private float animationDuration = 2.5f; 
        [SerializeField] private float bondThickness = 0.12f;    
        [SerializeField] private string pythonUrl = "http://localhost:8000/current_status/";

        /// <summary>
        /// Index i here matches index i in both data.atoms and data.product_atoms, which is what
        /// bond start and end indices refer to.
        /// </summary>
        private List<GameObject> activeAtoms = new();
        private List<BondTracker> activeBonds = new();
        private string lastSmiles = ""; // 👈 這是記憶開關！確保只有新反應才觸發

        [System.Serializable] public class DA_Atom { public string element; public float x, y, z; }
        [System.Serializable] public class DA_Bond { public int start, end; }
        /// <summary>
        /// JsonUtility fills these public fields by matching JSON key names exactly. product_atoms
        /// must have at least as many entries as atoms. Either bond list may be absent.
        /// </summary>
        [System.Serializable] public class DA_Data { 
            public string type; 
            public List<DA_Atom> atoms; 
            public List<DA_Atom> product_atoms; 
            public List<DA_Bond> permanent_bonds; 
            public List<DA_Bond> new_bonds;
            public string smiles; // 👈 必須加上這個欄位，才能接收 Python 發來的 SMILES 字串
        }

        /// <summary>
        /// Pairs a cylinder with the two activeAtoms indices it joins; isNew selects the yellow
        /// colour and the fade-in thickness.
        /// </summary>
        private class BondTracker 
        { 
            public GameObject obj; 
            public int startIdx, endIdx; 
            public bool isNew; 
        }

        void Start()
        {
            // 啟動背景監聽，開始盯著 Python 有沒有新反應出來
            StartCoroutine(ListenToPython());
        }

        private IEnumerator ListenToPython()
        {
            while (true)
            {
                using (UnityWebRequest req = UnityWebRequest.Get(pythonUrl))
                {
                    yield return req.SendWebRequest();
                    
                    // Failed requests are ignored, and the loop tries again after the usual wait.
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        string jsonResponse = req.downloadHandler.text; 
                        DA_Data data = JsonUtility.FromJson<DA_Data>(jsonResponse);
                        
                        // 📌 判斷：如果收到的資料有效，且 SMILES 結構跟「之前看過的」不一樣！
                        if (data != null && !string.IsNullOrEmpty(data.smiles) && data.smiles != lastSmiles)
                        {
                            lastSmiles = data.smiles; // 記住這次的 SMILES
                            
                            // Stops any animation still playing and this polling loop too, which
                            // is why a fresh listener is started right after and this loop breaks
                            // out.
                            StopAllCoroutines(); 
                            StartCoroutine(PlayReactionAnimation(data));
                            StartCoroutine(ListenToPython()); // 同時重新啟動背景監聽下一個不同的 SMILES
                            break;
                        }
                    }
                }
                yield return new WaitForSeconds(0.5f); // 輪詢間隔，減輕伺服器負擔
            }
        }

        private IEnumerator PlayReactionAnimation(DA_Data data)
        {
            // 1. 清場
            foreach (var atom in activeAtoms) AtomPoolManager.Instance.ReturnAtom(atom);
            activeAtoms.Clear();
            foreach (var b in activeBonds) { if (b.obj != null) Destroy(b.obj); }
            activeBonds.Clear();

            // 2. 在反應物原點生成
            for (int i = 0; i < data.atoms.Count; i++)
            {
                var a = data.atoms[i];
                Vector3 rawStartPos = new(a.x, a.y, a.z);
                // GetAtom converts the chemical position to Unity axes itself.
                GameObject go = AtomPoolManager.Instance.GetAtom(a.element, rawStartPos, Quaternion.identity, 0, i, transform);
                go.name = $"{a.element}{i}";
                activeAtoms.Add(go);
            }

            // 3. 建立永久鍵
            if (data.permanent_bonds != null)
                foreach (var b in data.permanent_bonds) activeBonds.Add(CreateBondTracker(b.start, b.end, false));

            // 4. 動畫主迴圈 (位移、換原子、長新鍵)
            float elapsed = 0f;
            // Start positions are captured once, after pooling has placed the atoms; each frame
            // lerps from this snapshot rather than from the moving current position.
            Vector3[] startPositions = activeAtoms.Select(a => a.transform.localPosition).ToArray();
            bool newBondsBorn = false;

            // At 60 fps with the default 2.5 s, each frame adds about 0.0067, so the loop runs for
            // roughly 150 frames.
            while (elapsed < 1.0f)
            {
                elapsed += Time.deltaTime / animationDuration;
                // SmoothStep clamps its input, so the last frame, where elapsed may pass 1, lands
                // exactly on the product positions.
                float progress = Mathf.SmoothStep(0f, 1f, elapsed); 

                for (int i = 0; i < activeAtoms.Count; i++)
                {
                    var targetAtom = data.product_atoms[i];
                    Vector3 rawTargetPos = new(targetAtom.x, targetAtom.y, targetAtom.z);
                    // Product coordinates are converted to Unity space here, while reactant
                    // coordinates are converted inside GetAtom; both end up as local positions.
                    Vector3 targetUnityPos = AtomsManager.Instance.ChemicalToUnity(rawTargetPos.x, rawTargetPos.y, rawTargetPos.z);
                    
                    activeAtoms[i].transform.localPosition = Vector3.Lerp(startPositions[i], targetUnityPos, progress);
                }

                // 新鍵出現
                if (elapsed > 0.7f && !newBondsBorn && data.new_bonds != null)
                {
                    newBondsBorn = true;
                    foreach (var b in data.new_bonds) activeBonds.Add(CreateBondTracker(b.start, b.end, true));
                }

                // 4. 更新動態鍵長
                UpdateBondsVisual(elapsed);
                yield return null;
            }
            
            // 5. 動畫結束收尾：把原子領域的名稱及樣式刷新正確
            foreach (var atom in activeAtoms)
            {
                AtomPoolManager.Instance.ApplyAtomInfoFromName(atom, "", 0);
            }
        }

        /// <summary>
        /// Creates a primitive cylinder under this object with its own material colour; its size is
        /// left alone until UpdateBondsVisual runs later in the same frame.
        /// </summary>
        private BondTracker CreateBondTracker(int s, int e, bool isNew)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.transform.SetParent(transform);
            go.GetComponent<Renderer>().material.color = isNew ? Color.yellow : new Color(0.7f, 0.7f, 0.7f);
            return new BondTracker { obj = go, startIdx = s, endIdx = e, isNew = isNew };
        }

        /// <summary>
        /// Centres each cylinder between its two atoms, aligns its up axis with the bond, and sets
        /// its Y scale to half the distance, because Unity's cylinder is 2 units tall. For new
        /// bonds at totalProgress 0.85, InverseLerp gives 0.5, so the thickness is 0.06 with the
        /// default 0.12.
        /// </summary>
        private void UpdateBondsVisual(float totalProgress)
        {
            foreach (var bond in activeBonds)
            {
                // Skips a bond if either of its atom objects has been destroyed.
                if (activeAtoms[bond.startIdx] == null || activeAtoms[bond.endIdx] == null) continue;

                Vector3 p1 = activeAtoms[bond.startIdx].transform.position;
                Vector3 p2 = activeAtoms[bond.endIdx].transform.position;

                bond.obj.transform.position = (p1 + p2) / 2f;
                bond.obj.transform.up = (p2 - p1);
                
                float dist = Vector3.Distance(p1, p2);
                float thickness = bond.isNew ? bondThickness * Mathf.InverseLerp(0.7f, 1f, totalProgress) : bondThickness;
                bond.obj.transform.localScale = new Vector3(thickness, dist / 2f, thickness);
            }
        }
    }
}
