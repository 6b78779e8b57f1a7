// The scene Unity would load, built in code: project settings, placeholder prefabs, the two
// molecule roots, the managers, the XR rig and the UI, wired as the Inspector would wire them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using JALNORIO.SOLTETO;
using PolyAndCode.UI;
using SmartHydrogenRendering;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Transformers;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Static entry point for building the world. Build resets the world, applies project-wide
    /// settings, then hands the actual object graph to a fresh Scene instance. RepoRoot is computed
    /// once and cached for the life of the process.
    /// </summary>
    public static class SceneBuilder
    {
        /// <summary>
        /// Filled lazily by the RepoRoot getter through ??=. If FindRoot throws, the field stays
        /// null, so the next read of RepoRoot searches again.
        /// </summary>
        private static string _root;

        /// <summary>The repository folder (the one holding 001_SOLTETO).</summary>
        public static string RepoRoot => _root ??= FindRoot();

        /// <summary>Builds a fresh scene: every earlier object is destroyed first; `lab` loads the lab scene beside it.</summary>
        public static void Build(bool lab = false)
        {
            // The world is reset before anything else. ApplySettings then sets up what
            // Scene.Create and CreateLab read back: layer names (NameToLayer("AtomSelectable") and
            // others), Application.dataPath and streamingAssetsPath for the JSON files, and the
            // Resources entry that CreateLab loads the grab action from.
            FrameRunner.ResetWorld();
            ApplySettings();
            // A new Scene per build gives it an empty name set and root list. Names that
            // UniqueName hands out in one build therefore never push the next build's names to
            // "_2" suffixes.
            var scene = new Scene();
            scene.Create();
            // CreateLab runs after Create because it looks up "Reaction Path/Point 0", which only
            // Create builds.
            if (lab) scene.CreateLab();
        }

        /// <summary>
        /// Walks upward from each start folder, parent by parent until Parent is null. It returns
        /// the first folder holding a "001_SOLTETO" subfolder, so the nearest ancestor wins. For
        /// example, starting in /a/b/bin/Debug with /a/b/001_SOLTETO present, it checks
        /// /a/b/bin/Debug, then /a/b/bin, then returns /a/b.
        /// </summary>
        private static string FindRoot()
        {
            // The application's base directory is searched completely before the current working
            // directory is tried, so a match above the binaries takes precedence.
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "001_SOLTETO"))) return d.FullName;
            // Reached only when neither upward walk finds the folder.
            throw new DirectoryNotFoundException("001_SOLTETO not found above " + AppContext.BaseDirectory);
        }

        /// <summary>What Unity's project settings hold: layers, paths, Resources entries.</summary>
        private static void ApplySettings()
        {
            // The array index is the layer number, so this names layers 0 to 5. The null at index
            // 3 is skipped by the loop below and leaves layer 3 unnamed.
            string[] layers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
            // The null check keeps index 3 out of SetLayerName, while every other entry keeps its
            // position-derived layer number.
            for (int i = 0; i < layers.Length; i++) if (layers[i] != null) LayerMask.SetLayerName(i, layers[i]);
            // These three layers sit outside the 0–5 array. AtomSelectable must be named here
            // before Scene.Create calls NameToLayer for the bond prefab; GrabbableObjects is
            // needed the same way by CreateLab's path handle.
            LayerMask.SetLayerName(8, "AtomSelectable");
            LayerMask.SetLayerName(9, "GrabbableObjects");
            LayerMask.SetLayerName(12, "MeasureLabel");

            // Every later file path hangs off this value: the input-actions JSON,
            // Data/PointGroupCatalog.json, and StreamingAssets with its PointGroup and Symmetry
            // folders.
            Application.dataPath = Path.Combine(RepoRoot, "001_SOLTETO");
            Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
            // One cache folder per checkout, so that two checkouts running at once keep their temp files apart.
            Application.temporaryCachePath = Path.Combine(Path.GetTempPath(), "soltetohost", Path.GetFileName(RepoRoot));
            // Persistent data shares the per-checkout temp folder, so files written to either
            // location land in the same place.
            Application.persistentDataPath = Application.temporaryCachePath;
            // CreateDirectory also creates the missing parent folders and does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Application.temporaryCachePath);

            // The input-actions asset shipped in Resources; XRI's input action manager enables its actions.
            var actions = ScriptableObject.CreateInstance<InputActionAsset>();
            // Only the "name" of each map and each action is read from the JSON. Each action is
            // added under its map's name and enabled at once. Lookups later use "map/action" paths
            // such as "Custom XR Input/ButtonGrab". GetProperty throws if a map lacks "name" or
            // "actions". The using block disposes the parsed document once the loops finish.
            using (var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(Application.dataPath, "Resources", "XRI Default Input Actions.inputactions"))))
                foreach (var map in json.RootElement.GetProperty("maps").EnumerateArray())
                    foreach (var action in map.GetProperty("actions").EnumerateArray())
                        actions.AddAction(map.GetProperty("name").GetString(), action.GetProperty("name").GetString()).Enable();
            // This key matches the one Resources.Load uses for the grab action, both in Hands.Grab
            // and in CreateLab.
            Resources.Register("XRI Default Input Actions", actions);
            // The machine: two monitors side by side; display 0 is always on.
            Display.displays = new[] { new Display(), new Display() };
            // Only the first display is activated here. The second Display object exists so that
            // code addressing index 1, such as the camera with targetDisplay 1, has a display to
            // refer to.
            Display.displays[0].Activate();
            var ribbon = new Material(Shader.Find("Particles/Standard Unlit")) { name = "RibbonMaterial" };
            // Registered under a path-style key, so a Resources.Load of "Ribbon/RibbonMaterial"
            // returns this material.
            Resources.Register("Ribbon/RibbonMaterial", ribbon);
        }
    }

    /// <summary>One build of the scene; fields are the objects later steps wire together.</summary>
    internal class Scene
    {
        /// <summary>
        /// DeclaredOnly makes GetField and GetFields return only a type's own members. Inherited
        /// private fields would otherwise be unreachable, so both Set and SerializedFields walk
        /// BaseType themselves to reach them.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Names already handed to roots, managers, controllers and UI panels. UniqueName checks
        /// this set so those objects keep distinct names. Objects made by Child alone are not
        /// recorded, so their names can repeat.
        /// </summary>
        private readonly HashSet<string> _usedNames = new HashSet<string>();
        /// <summary>
        /// Every object created through Root, in creation order. Create uses this list at its end
        /// to activate them.
        /// </summary>
        private readonly List<GameObject> _roots = new List<GameObject>();

        /// <summary>The list cell each recyclable list shows, by "Component.field".</summary>
        private static readonly Dictionary<string, Type> CellOf = new Dictionary<string, Type>
        {
            ["GeometryMeasurementPanelManager._distanceRecyclableScrollRect"] = typeof(DistanceItemCell),
            ["GeometryMeasurementPanelManager._angleRecyclableScrollRect"] = typeof(AngleItemCell),
            ["GeometryMeasurementPanelManager._dihedralRecyclableScrollRect"] = typeof(DihedralItemCell),
            ["BondTypePanelManager._bondRecyclableScrollRect"] = typeof(BondTypeItemCell),
            ["AutoAnglePanelManager._autoAngleRecyclableScrollRect"] = typeof(AutoAngleItemCell),
            ["AutoDihedralPanelManager._autoDihedralRecyclableScrollRect"] = typeof(AutoDihedralItemCell),
            ["OperationListDataSource.scrollRect"] = typeof(OperationCell),
            ["PointGroupListDataSource.scrollRect"] = typeof(PointGroupCell),
            ["ChatMessageDataSource.scrollRect"] = typeof(ChatMessageCell),
            ["MoleculeFileListManager.recyclableScrollRect"] = typeof(MoleculeFileCell),
            ["VibrationListDataSource.scrollRect"] = typeof(VibrationCell),
        };

        /// <summary>Cells whose code looks up a child button by this name.</summary>
        private static readonly HashSet<Type> CellsWithSetButton = new HashSet<Type>
        { typeof(DistanceItemCell), typeof(AutoAngleItemCell), typeof(BondTypeItemCell) };

        /// <summary>
        /// The parent of every Ui&lt;T&gt; panel. It is set only once the Canvas root exists, so no
        /// Ui&lt;T&gt; call may come before that assignment.
        /// </summary>
        private Transform _canvas;

        /// <summary>
        /// Builds the whole main scene under inactive roots and wires every field in the meantime.
        /// Only its final lines activate the roots, in a fixed order, so each component's Awake
        /// sees its references already filled.
        /// </summary>
        public void Create()
        {
            // These two data assets and the one Standard material are shared: the reader and
            // AtomsManager receive the same elements asset, and the mirror, dotted lines, detector
            // and chiral viewer all receive the same material.
            var elements = ScriptableObject.CreateInstance<ChemicalElementsDataSO>();
            var bondLengths = ScriptableObject.CreateInstance<BondLengthDataSO>();
            var mat = new Material(Shader.Find("Standard"));

            // Camera and XR rig.
            var cam = Root("Main Camera");
            // The MainCamera tag is what Unity's Camera.main looks for.
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 1.4f, -1.2f);
            var camera = cam.AddComponent<Camera>();
            var second = Root("Display 2 Camera");
            var secondCamera = second.AddComponent<Camera>();
            // targetDisplay counts from 0, so this camera renders to the second Display set up in
            // ApplySettings.
            secondCamera.targetDisplay = 1;
            var swapper = second.AddComponent<DisplaySwapper>();
            // Set writes private serialized fields by name, so these strings must match the
            // DisplaySwapper field names exactly; otherwise Set throws MissingFieldException.
            Set(swapper, "_cameraA", camera);
            Set(swapper, "_cameraB", secondCamera);
            // The monitor camera follows the headset; displays from 1 on are switched on; clicks are logged per display.
            second.AddComponent<CameraFollowMain>().sourceCamera = cam.transform;
            second.AddComponent<MultiDisplayActivator>();
            var clicks = second.AddComponent<MultiDisplayRaycaster>();
            Set(clicks, "_cameraDisplay1", camera);
            Set(clicks, "_cameraDisplay2", secondCamera);
            var rig = Root("XR Origin");
            // Controller records both names in _usedNames. Hands and Pointer look the controllers
            // up by these exact names.
            var left = Controller(rig.transform, "Left Controller", new Vector3(-0.25f, 1.2f, -0.8f));
            var right = Controller(rig.transform, "Right Controller", new Vector3(0.25f, 1.2f, -0.8f));
            // Only the right controller gets a ray interactor. Pointer.Pick and PickBond drive
            // this interactor and the right controller's activate action.
            var ray = right.gameObject.AddComponent<XRRayInteractor>();
            var rayOrigin = Child(right.transform, "Ray Origin");
            // The ray starts from this child rather than from the controller itself.
            // Pointer.AimAndPull turns rayOriginTransform with LookAt, so aiming rotates this
            // child while the controller's own pose stays unchanged.
            ray.rayOriginTransform = rayOrigin.transform;
            var rayLine = right.gameObject.AddComponent<LineRenderer>();

            // Grab handles: AtomsManager.parent holds one SOLTETOInteractable per molecule.
            var handles = Root("Molecule Grab Handles");
            // Index i describes molecule i + 1 in all four arrays, matching the "Molecule_1" and
            // "Molecule_2" roots built in the loop.
            var configs = new MoleculeConfig[2];
            var datas = new MoleculeData[2];
            var textParents = new Transform[2];
            var dashedRoots = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                var mol = Root("Molecule_" + (i + 1));
                // The first molecule sits at x 0 and the second at x 0.6, both at height 1.3.
                mol.transform.position = new Vector3(i == 0 ? 0f : 0.6f, 1.3f, 0f);
                // The grab handle is parented under the shared handles root, not under its
                // molecule. AtomsManager.parent is pointed at that handles root further down.
                var handle = Child(handles.transform, "Molecule_" + (i + 1) + " Grab");
                var atoms = Child(mol.transform, "Atoms");
                var bonds = Child(mol.transform, "Bonds");
                var axis = Child(mol.transform, "Axis");
                textParents[i] = Child(mol.transform, "Texts").transform;
                dashedRoots[i] = Child(mol.transform, "Dashed Lines").transform;
                var drag = mol.AddComponent<MoleculeMouseController>();
                Set(drag, "displayCameras", new[] { camera });
                configs[i] = new MoleculeConfig
                {
                    grabInteractables = handle.AddComponent<SOLTETOInteractable>(),
                    grabTransformer = handle.AddComponent<XRBaseGrabTransformer>(),
                    mouseDragRotate = drag,
                    molecules = mol,
                    moleculesAxis = axis,
                    atomsParentRoots = atoms,
                    bondsParentRoots = bonds,
                    moleculesColliders = mol.AddComponent<BoxCollider>(),
                };
                // Every other MoleculeData field keeps its default value; only scale is given, at
                // 0.1.
                datas[i] = new MoleculeData { scale = 0.1f };
            }

            // Placeholder prefabs.
            var prefabs = new List<AtomsManager.AtomPrefab>();
            // Builds 22 element prefabs, each made by AtomPrefab. Elements missing from this list
            // get no prefab.
            foreach (var el in new[] { "H", "He", "Li", "B", "C", "N", "O", "F", "Na", "Mg", "Al", "Si", "P", "S", "Cl", "K", "Ca", "Fe", "Cu", "Zn", "Br", "I" })
                prefabs.Add(new AtomsManager.AtomPrefab { name = el, prefab = AtomPrefab(el) });
            // CreatePrimitive gives the cylinder a collider, which is what lets the controller ray
            // hit bonds on the AtomSelectable layer.
            var bondPrefab = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bondPrefab.name = "Bond";
            // Measuring: the controller ray hits bond cylinders on "AtomSelectable", and a selected bond shows its outline.
            bondPrefab.layer = LayerMask.NameToLayer("AtomSelectable");
            bondPrefab.AddComponent<Outline>();
            PrefabStore.Add(bondPrefab);
            var textPrefab = PrefabStore.Add(LabelObject("DistanceText"));
            var bondTextPrefab = PrefabStore.Add(LabelObject("BondText"));

            // Managers (woken before the reader, which looks some of them up in Awake).
            var managers = Root("Managers");
            // Each Manager<T> creates a child of the inactive Managers root, so none of these
            // components wakes until the activation pass at the end of Create.
            var loadCoordinator = Manager<MoleculeLoadCoordinator>(managers);
            Manager<TimeBasedXYZParser>(managers);
            var atomsManager = Manager<AtomsManager>(managers);
            atomsManager._chemicalElementsData = elements;
            atomsManager.parent = handles;
            Set(atomsManager, "atomPrefabsList", prefabs);
            // The pool sizes passed here are 4 atoms and 40 bonds.
            Set(Manager<AtomPoolManager>(managers), "initialPoolSize", 4);
            var bondPool = Manager<BondPoolManager>(managers);
            Set(bondPool, "bondPrefab", bondPrefab);
            Set(bondPool, "initialPoolSize", 40);
            Manager<BondGroupPoolManager>(managers);
            Set(Manager<BondTextPoolManager>(managers), "bondTextPrefab", bondTextPrefab);
            var distanceTexts = Manager<DistanceTextPoolManager>(managers);
            Set(distanceTexts, "distanceTextPrefab", textPrefab);
            Set(distanceTexts, "textParent_1", textParents[0]);
            Set(distanceTexts, "textParent_2", textParents[1]);
            // One BondConfig per molecule slot, matching the two MoleculeConfigs given to the
            // reader.
            Manager<BondManager>(managers).bondConfigs = new[] { new BondConfig(), new BondConfig() };
            Manager<OutlineManager>(managers);
            Manager<FileIOWriter>(managers);
            Manager<InteractableStateManager>(managers);
            Manager<CheckBondOrderTool>(managers);
            Manager<VibrationPlayer>(managers);
            var haptics = Manager<VRControllerHaptic>(managers);
            Set(haptics, "leftController", left);
            Set(haptics, "rightController", right);
            var arrow = Child(managers.transform, "Rotation Arrow");
            Set(Manager<RotationManager>(managers), "arrowTransform", arrow.transform);
            var mirrorNormal = Child(managers.transform, "Mirror Normal");
            var mirror = Manager<MirrorManager>(managers);
            Set(mirror, "PlaneMat", mat);
            Set(mirror, "normalDirection", mirrorNormal.transform);
            Manager<SymmetryGhostPlayer>(managers);

            // The reader, with its bond coordinator on the same object.
            var readerGo = Root("FileIOReader");
            // The coordinator goes on the same object as the reader and is added before it. The
            // root stays inactive, so neither component wakes yet.
            readerGo.AddComponent<BondResolutionCoordinator>();
            var reader = readerGo.AddComponent<FileIOReader>();
            // All four reader fields are assigned while its root is inactive, so FileIOReader's
            // Awake finds them filled.
            reader.MoleculeConfigs = configs;
            reader.MoleculeDatas = datas;
            reader.BondsLengthDataSO = bondLengths;
            reader.ChemicalElementsData = elements;

            // Components whose Awake needs FileIOReader.Instance.
            var tools = Root("Scene Tools");
            var lines = Manager<DottedLinePoolManager>(tools);
            Set(lines, "dashedLineRoot", dashedRoots);
            Set(lines, "dottedLineMaterial", mat);

            var detector = Manager<RaycastDetector>(tools);
            Set(detector, "rayInteractor", ray);
            Set(detector, "rayLineRenderer", rayLine);
            Set(detector, "controller", right);
            // The assignment stores one InputAction in Pointer.MenuAction and also wraps it for
            // the detector. Pointer.XrButton("menu") then presses the very action the detector
            // reads.
            Set(detector, "menuAction", new InputActionProperty(Pointer.MenuAction = new InputAction("Menu")));
            Set(detector, "dottedLineMaterial", mat);
            Set(detector, "angleLineMaterial", mat);
            Set(detector, "dihedralPlaneMaterial", mat);

            // The UI.
            var canvasGo = Root("Canvas", typeof(RectTransform));
            canvasGo.AddComponent<Canvas>();
            var canvasGroup = canvasGo.AddComponent<CanvasGroup>();
            // Must come before the first Ui<T> call, which parents its panel under _canvas.
            _canvas = canvasGo.transform;
            var ui = Ui<UIActionHandler>();
            Set(ui, "_uiCanvasGroup", canvasGroup);
            // Symmetry rotation: the order dropdown's entries (index 0 = order 1), on order 2 as _dropdownSymmetryOrder starts.
            ui._dropDownUISymmetryOrder.AddOptions(new List<string> { "1", "2", "3", "4", "5", "6" });
            // Index 1 selects the entry "2". SetValueWithoutNotify does not raise the dropdown's
            // value-changed event, so no handler runs during the build.
            ui._dropDownUISymmetryOrder.SetValueWithoutNotify(1);
            // The UI receives the same Atoms transforms that the reader's MoleculeConfigs hold,
            // one per molecule.
            ui.atomsGroup = new[] { configs[0].atomsParentRoots.transform, configs[1].atomsParentRoots.transform };
            var graph = Ui<DistanceGraph2D>();
            // The true argument lets GetComponentInChildren also search inactive children. It
            // returns the TextMeshProUGUI on the label's "Text" child.
            Set(graph, "labelPrefab", PrefabStore.Add(LabelObject("GraphLabel")).GetComponentInChildren<TextMeshProUGUI>(true));
            Set(reader, "distanceGraph", graph);
            var viewer = Ui<ChiralCenterViewer>();
            Set(viewer, "targetCamera", camera);
            Set(viewer, "centerGlowMaterial", mat);
            var updater = Ui<UIUpdater>();
            Set(updater, "_uiActionSubject", ui);
            Set(updater, "_xyzReaderSubject", reader);
            Set(updater, "_chiralCenterViewer", viewer);
            var loading = Ui<LoadingUI>();
            var warnings = Ui<UIWarningManager>();
            var geometry = Ui<GeometryMeasurementPanelManager>();
            var bondPanel = Ui<BondTypePanelManager>();
            Ui<AutoAnglePanelManager>();
            Ui<AutoDihedralPanelManager>();
            var operations = Ui<OperationListDataSource>();
            Set(Ui<AutoPointGroupIdentifier>(), "operationListDataSource", operations);
            var catalog = Ui<PointGroupListDataSource>();
            Set(catalog, "operationListDataSource", operations);
            // Point groups: the catalog asset's data (Data/PointGroupCatalog.json), the two lists
            // inside the panels the examples button shows, cells nested in their header/item
            // panels as the prefabs are, the batch classifier aimed at the example folder.
            string catalogAsset = Path.Combine(Application.dataPath, "Data", "PointGroupCatalog.json");
            // The catalog is read from the JSON file on every build and stored in the data
            // source's catalog field.
            Set(catalog, "catalog", JsonUtility.FromJson<PointGroupCatalogSO>(File.ReadAllText(catalogAsset)));
            // Both lists are moved into panels that AutoFill created on the UIActionHandler.
            // Passing false keeps their local layout instead of their world pose.
            catalog.transform.SetParent(ui._pointGroupContainer.transform, false);
            operations.transform.SetParent(ui._operationPanel.transform, false);
            // Nest moves these named children of the prototype cell under the named panel. A
            // missing name makes Find return null, so that SetParent call throws.
            Nest(operations.scrollRect, "headerPanel", "headerButton", "headerLabel", "headerToggle", "arrow");
            Nest(operations.scrollRect, "itemPanel", "itemLabel", "playButton", "axisButton", "slowPlayButton", "axisIndicator");
            Nest(catalog.scrollRect, "headerView", "headerLabel", "arrow");
            Nest(catalog.scrollRect, "itemView", "itemLabel");
            // The batch classifier is a manager, so it also waits for the Managers root's
            // activation.
            Set(Manager<PointGroupBatchClassifier>(managers), "folderPath", Path.Combine(Application.streamingAssetsPath, "PointGroup"));
            Ui<VibrationListDataSource>();
            var chat = Ui<ChatMessageDataSource>();
            Set(Ui<CommandBlock>(), "messageDataSource", chat);
            Ui<FileBrowserManager>();
            // Save and console: each window holds its controls, and each symmetry
            // example tab holds its file list over StreamingAssets/Symmetry/<folder>.
            foreach (var (control, window) in new (Component, GameObject)[] {
                (ui.inputfieldFilename, ui.saveFilesUI), (ui._buttonConfirmXYZFile, ui.saveFilesUI), (ui._buttonCancelSaveXYZFile, ui.saveFilesUI),
                (ui.inputfieldCommandBlock, ui.commandBlockUI), (ui._buttonSendCommandMessage, ui.commandBlockUI),
                (ui._buttonCloseCommandBlockWindow, ui.commandBlockUI), (chat, ui.commandBlockUI) })
                control.transform.SetParent(window.transform, false);
            // Runs twice: once for "Achiral" and once for "Chiral". The folder name is stored on
            // the list's manager and is also part of its object name.
            foreach (var (tab, folder) in new[] { (ui._achiralContentPanel, "Achiral"), (ui._chiralContentPanel, "Chiral") })
            {
                // The list is made with Child, not Ui<T>, so its name is not recorded. It sits
                // inside the tab panel rather than directly under the canvas.
                var files = Child(tab.transform, folder + "FileList", typeof(RectTransform)).AddComponent<MoleculeFileListManager>();
                files.folderName = folder;
                // unique is false, so the manager's fields are named plainly. Its
                // recyclableScrollRect matches the "MoleculeFileListManager.recyclableScrollRect"
                // entry and gets a MoleculeFileCell prototype.
                AutoFill(files, files.transform, false);
            }
            var spawner = Ui<ChiralButtonSpawner>();
            Set(spawner, "_viewer", viewer);
            // The row prefab is built by Cell, so ChiralCarbonRow's UI fields are already filled
            // with blank children.
            Set(spawner, "_rowPrefab", PrefabStore.Add(Cell(typeof(ChiralCarbonRow), "Chiral Row")).GetComponent<ChiralCarbonRow>());

            var toggler = Ui<UIToggleManager>();
            // The toggle manager gets the panel GameObjects that Ui<T> created, so toggling them
            // shows or hides the whole panels.
            toggler.mainInteractionUI = ui.gameObject;
            toggler.dataAndMeasurementUI = geometry.gameObject;
            toggler.bondAngleUI = bondPanel.gameObject;
            Ui<MoleculeScaleController>();
            // The keyboard is built with Child, so AutoFill never touches it and its name is not
            // recorded. Pointer.Keyboard finds it by type, not by name.
            var keyboardGo = Child(_canvas, "XR Keyboard", typeof(RectTransform));
            var keyboard = keyboardGo.AddComponent<UnityEngine.XR.Interaction.Toolkit.Samples.SpatialKeyboard.XRKeyboard>();
            var display = keyboardGo.AddComponent<UnityEngine.XR.Interaction.Toolkit.Samples.SpatialKeyboard.XRKeyboardDisplay>();
            var bridge = Ui<XRKeyboardBridge>();
            Set(bridge, "xrKeyboard", keyboard);
            Set(bridge, "xrKeyboardDisplay", display);

            // View jobs: the mode holder, the ray's controller (haptics), the overlay's and the
            // warning's texts inside their panels, and the collapsible panels.
            Manager<GameManager>(managers);
            // Assigned only here, after the interactor and both controllers exist.
            ray.xrController = right;
            // The spinner and progress text both go inside the loading root, all of them fields
            // that AutoFill filled on LoadingUI.
            loading.spinner.SetParent(loading.root.transform, false);
            loading.progressText.transform.SetParent(loading.root.transform, false);
            // Finds the children by the names AutoFill gave them, which are the field names unless
            // UniqueName had to prefix or suffix them.
            warnings.transform.Find("warningText").SetParent(warnings.transform.Find("warningPanel"), false);
            Ui<PanelToggle>();
            var group = Ui<PanelToggleGroup>();
            var entries = new PanelToggleGroup.PanelEntry[2];
            // Builds two entries, each with a header button and a content panel. Only the first
            // starts open.
            for (int i = 0; i < 2; i++)
                entries[i] = new PanelToggleGroup.PanelEntry
                {
                    toggleButton = (Button)MakeUi(typeof(Button), "groupHeader_" + (i + 1), group.transform),
                    panelContent = Child(group.transform, "groupPanel_" + (i + 1), typeof(RectTransform)),
                    startOpen = i == 0,
                };
            // The array is written in one go after it is fully built.
            Set(group, "panels", entries);

            // The reaction path whose dot follows the trajectory slider.
            var path = Root("Reaction Path");
            // The path root sits at (-0.6, 1.6, 0).
            path.transform.position = new Vector3(-0.6f, 1.6f, 0f);
            var points = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                points[i] = Child(path.transform, "Point " + i).transform;
                // The three control points lie at local (0, 0, 0), (0.2, 0.1, 0) and (0.4, 0, 0).
                // Only the middle one is raised, by 0.1.
                points[i].localPosition = new Vector3(0.2f * i, i == 1 ? 0.1f : 0f, 0f);
            }
            var follower = path.AddComponent<DotFollowPath>();
            Set(follower, "_uiActionSubject", ui);
            Set(follower, "lineRenderer", path.AddComponent<LineRenderer>());
            Set(follower, "dotSpriteRenderer", Child(path.transform, "Dot").AddComponent<SpriteRenderer>());
            // DotFollowPath and LineConnect share this one array, so both read the same three
            // transforms.
            Set(follower, "_controlPointsList", points);
            // LineConnect redraws the curve through the same control points every frame, on its
            // own LineRenderer ("PathLine", the line VRDragMoveOnLinePath looks up).
            var pathLine = Child(path.transform, "PathLine", typeof(LineRenderer));
            // The LineRenderer is created together with the PathLine object, so LineConnect finds
            // it on the same object when it wakes.
            Set(pathLine.AddComponent<LineConnect>(), "_controlPointsList", points);

            // Awake order: managers and molecules first, then the reader, then the UI.
            foreach (var root in _roots) if (root != readerGo && root != canvasGo && root != tools && root != path) root.SetActive(true);
            // The reader wakes after the managers, and before the tools, canvas and path roots,
            // which need FileIOReader.Instance in their Awake.
            readerGo.SetActive(true);
            tools.SetActive(true);
            canvasGo.SetActive(true);
            path.SetActive(true);
        }

        // ---------- the lab scene (start option --lab) ----------

        /// <summary>
        /// Parts that would disturb the main scene, loaded beside it as Unity loads a scene additively:
        /// the orbital isosurfaces, the test sphere, the reaction spawner (it polls its service) and
        /// the two drag handles (the path handle rides the main scene's PathLine).
        /// </summary>
        public void CreateLab()
        {
            // The lab root is made through Root, so it stays inactive until its last line and its
            // parts wake together.
            var lab = Root("Lab");
            lab.transform.position = new Vector3(-1.5f, 1.3f, 1f);
            // The orbital grid is in Å; shown at 1/50.
            var orbital = Child(lab.transform, "Orbital");
            orbital.transform.localPosition = new Vector3(0f, 0f, 1f);
            // Scales the orbital to 0.02 of its size: an extent of 10 Å becomes 0.2 units.
            orbital.transform.localScale = Vector3.one * 0.02f;
            var cube = orbital.AddComponent<MarchingCube>();
            cube.MaterialRed = new Material(Shader.Find("Standard")) { name = "Red", color = Color.red };
            cube.MaterialBlue = new Material(Shader.Find("Standard")) { name = "Blue", color = Color.blue };
            Child(lab.transform, "SurfacePlot").AddComponent<SurfacePlot>();
            var reaction = Child(lab.transform, "DA_ReactionSpawner");
            reaction.transform.localPosition = new Vector3(-4f, 0f, 4f);
            reaction.AddComponent<DA_ReactionSpawner>();

            // The same action object the input asset registered in ApplySettings, which Hands.Grab
            // also presses.
            var grab = Resources.Load<InputActionAsset>("XRI Default Input Actions").FindAction("Custom XR Input/ButtonGrab");
            // The boundary sphere has scale 0.6. Its SphereCollider, added by CreatePrimitive, is
            // what the drag handle receives as its boundary below.
            var boundary = LabSphere(lab.transform, "Boundary", Vector3.zero, 0.6f);
            boundary.layer = LayerMask.NameToLayer("Ignore Raycast");
            boundary.AddComponent<TransparencyController>();
            var drag = LabSphere(lab.transform, "DragHandle", Vector3.zero, 0.1f).AddComponent<VRDragMove>();
            // A runtime InputActionReference is created and pointed at the grab action through
            // Set, so VRDragMove reads the same action that Hands.Grab presses.
            drag.grabButtonReference = ScriptableObject.CreateInstance<InputActionReference>();
            drag.grabButtonReference.Set(grab);
            drag.boundary = boundary.GetComponent<SphereCollider>();

            // The path handle rides the main scene's reaction path ("PathLine", drawn by LineConnect).
            var start = Actions.Find("Reaction Path/Point 0").transform.position;
            // LabSphere sets a local position, so the world point is converted into lab space.
            // Point 0 lies at world (-0.6, 1.6, 0); with the lab root at (-1.5, 1.3, 1) and no
            // rotation or scale, that is local (0.9, 0.3, -1).
            var onPath = LabSphere(lab.transform, "PathHandle", lab.transform.InverseTransformPoint(start), 0.1f);
            onPath.layer = LayerMask.NameToLayer("GrabbableObjects");
            onPath.AddComponent<VRDragMoveOnLinePath>();
            lab.SetActive(true);
        }

        /// <summary>
        /// A sphere primitive, including its SphereCollider, placed and scaled in the parent's
        /// local space.
        /// </summary>
        private static GameObject LabSphere(Transform parent, string name, Vector3 local, float size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localScale = Vector3.one * size;
            return go;
        }

        // ---------- building blocks ----------

        /// <summary>A scene root, built inactive so that Awake waits for its wiring.</summary>
        private GameObject Root(string name, params Type[] components)
        {
            // Components passed to the constructor are added before the object is deactivated.
            // Children added later sit under an inactive root, so their Awake waits.
            var go = new GameObject(name, components);
            go.SetActive(false);
            _roots.Add(go);
            // A HashSet ignores a repeated Add, so a second root with the same name is neither
            // renamed nor reported.
            _usedNames.Add(name);
            return go;
        }

        /// <summary>
        /// Passing false to SetParent keeps the child's default local pose, so it starts exactly at
        /// the parent's origin. Its name is not recorded in _usedNames.
        /// </summary>
        private static GameObject Child(Transform parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The child is named after the component type, and that type name is recorded so later UI
        /// panels of the same name receive a suffix.
        /// </summary>
        private T Manager<T>(GameObject managers) where T : Component
        {
            _usedNames.Add(typeof(T).Name);
            return Child(managers.transform, typeof(T).Name).AddComponent<T>();
        }

        /// <summary>A UI component on its own panel under the canvas, its empty UI fields filled.</summary>
        private T Ui<T>() where T : Component
        {
            // The panel name goes through UniqueName, so a second Ui<T> of the same type gets a
            // panel named "TypeName_2".
            var go = Child(_canvas, UniqueName(typeof(T).Name), typeof(RectTransform));
            var c = go.AddComponent<T>();
            AutoFill(c, go.transform, true);
            return c;
        }

        private ActionBasedController Controller(Transform rig, string name, Vector3 pos)
        {
            var go = Child(rig, name);
            // The position is set in world space after parenting, so the rig's own position does
            // not shift these coordinates.
            go.transform.position = pos;
            _usedNames.Add(name);
            var c = go.AddComponent<ActionBasedController>();
            // The activate and select actions get names derived from the controller name.
            // Pointer.AimAndPull presses the activate action to pull the trigger.
            c.activateAction = new InputActionProperty(new InputAction(name + " Activate"));
            c.selectAction = new InputActionProperty(new InputAction(name + " Select"));
            return c;
        }

        private GameObject AtomPrefab(string element)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = element;
            // Hydrogen gets scale 0.3 and every other element 0.5.
            go.transform.localScale = Vector3.one * (element == "H" ? 0.3f : 0.5f);
            // Renderer.material gives each prefab its own material instance, so colouring one
            // element leaves the others unchanged.
            go.GetComponent<Renderer>().material.color = ElementColor(element);
            var label = Child(go.transform, "Label", typeof(RectTransform));
            Child(label.transform, "Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            // The label, with its text child, is built but starts hidden.
            label.SetActive(false);
            return PrefabStore.Add(go);
        }

        /// <summary>
        /// Any element not listed falls to the last case; Fe, for example, is coloured (1, 0.5,
        /// 0.8).
        /// </summary>
        private static Color ElementColor(string el) => el switch
        {
            "H" => Color.white,
            "C" => new Color(0.3f, 0.3f, 0.3f),
            "N" => Color.blue,
            "O" => Color.red,
            "S" => Color.yellow,
            "Cl" => Color.green,
            "Na" => new Color(0.67f, 0.36f, 0.95f),
            _ => new Color(1f, 0.5f, 0.8f),
        };

        private static GameObject LabelObject(string name)
        {
            // Created without a parent; the "Text" child holds the TextMeshProUGUI that users of
            // the label look for.
            var go = new GameObject(name, typeof(RectTransform));
            Child(go.transform, "Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            return go;
        }

        /// <summary>A list cell or row: the component, and a blank child for each UI field.</summary>
        private GameObject Cell(Type cellType, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.AddComponent<Image>();
            // The automatic dihedral row is clicked as a whole (AutoDihedralItemCell.Awake takes the row's Button).
            if (cellType == typeof(AutoDihedralItemCell)) go.AddComponent<Button>();
            // The cell component is added before AutoFill runs, because AutoFill reflects over
            // this instance's fields.
            var c = go.AddComponent(cellType);
            // The named button is created before AutoFill runs. If the cell has a field of the
            // same name, AutoFill sees it still empty and adds a separate object for it.
            if (CellsWithSetButton.Contains(cellType)) MakeUi(typeof(Button), "_buttonSetBondType", go.transform);
            // unique is false, so cell children take their plain field names, which is what the
            // cell's own name-based lookups expect.
            AutoFill(c, go.transform, false);
            return go;
        }

        /// <summary>Moves children of a list's prototype cell under one of its panels.</summary>
        private static void Nest(RecyclableScrollRect list, string panel, params string[] children)
        {
            // Child 0 of content is the prototype cell that RecyclableList adds. A list built
            // without a cell type has no child, and GetChild throws.
            var cell = list.content.GetChild(0);
            foreach (var c in children) cell.Find(c).SetParent(cell.Find(panel), false);
        }

        private string UniqueName(string name, string owner = null)
        {
            // The owner prefix is tried first, then numbered suffixes on the bare name. "title"
            // unused gives "title". If it is used and the owner is "Foo", the result is
            // "Foo.title"; if that is taken too, the loop tries "title_2", then "title_3", and so
            // on. The chosen name is recorded before returning.
            string n = name;
            if (_usedNames.Contains(n) && owner != null) n = owner + "." + name;
            for (int i = 2; _usedNames.Contains(n); i++) n = name + "_" + i;
            _usedNames.Add(n);
            return n;
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            // Walks from the concrete type up to, but not including, MonoBehaviour (or object).
            // Each level lists only its own fields, so nothing is seen twice. A field qualifies
            // only if it is an instance field, neither readonly nor const, public or marked
            // [SerializeField], and not marked [NonSerialized].
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsStatic && !f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        && !f.IsDefined(typeof(NonSerializedAttribute)))
                        yield return f;
        }

        /// <summary>
        /// Fills each still-empty serialized UI field (button, toggle, slider, text, panel …) with a
        /// blank UI object named after the field, as ENGINE.md allows.
        /// </summary>
        private void AutoFill(Component c, Transform under, bool unique)
        {
            foreach (var f in SerializedFields(c.GetType()))
            {
                // Fields whose type is not a UnityEngine.Object, such as ints, lists or structs,
                // are left alone.
                if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                // The second test uses Unity's overloaded comparison, so a field holding a
                // destroyed object counts as empty and is refilled.
                if (f.GetValue(c) is Object existing && existing != null) continue;
                string name = unique ? UniqueName(f.Name, c.GetType().Name) : f.Name;
                object made;
                if (f.FieldType == typeof(RecyclableScrollRect))
                {
                    // Trailing underscores and the digits 1 and 2 are trimmed from the field name
                    // before the CellOf lookup. "scrollRect_2" on OperationListDataSource becomes
                    // the key "OperationListDataSource.scrollRect".
                    string key = c.GetType().Name + "." + f.Name.TrimEnd('_', '1', '2');
                    // When no CellOf entry matches, the list is built with an empty Content and no
                    // prototype cell.
                    made = RecyclableList(name, under, CellOf.TryGetValue(key, out var cell) ? cell : null);
                }
                else made = MakeUi(f.FieldType, name, under);
                // MakeUi returns null for types it does not build, such as Material or Camera.
                // Those fields stay empty for the later Set calls to fill.
                if (made != null) f.SetValue(c, made);
            }
        }

        private RecyclableScrollRect RecyclableList(string name, Transform parent, Type cellType)
        {
            var go = Child(parent, name, typeof(RectTransform));
            var list = go.AddComponent<RecyclableScrollRect>();
            // The list's content is the RectTransform of the "Content" child, and any prototype
            // cell is placed under it.
            var content = Child(go.transform, "Content", typeof(RectTransform));
            list.content = content.GetComponent<RectTransform>();
            if (cellType != null)
            {
                var proto = Cell(cellType, "Cell");
                proto.transform.SetParent(content.transform, false);
                // The prototype is deactivated after parenting, so it stays hidden and its Awake
                // waits.
                proto.SetActive(false);
            }
            return list;
        }

        /// <summary>A blank UI object of the field's type, or null when the type is not a UI part.</summary>
        private static object MakeUi(Type t, string name, Transform parent)
        {
            // GameObject, RectTransform and Transform fields all get a RectTransform child; only
            // the returned reference differs.
            if (t == typeof(GameObject)) return Child(parent, name, typeof(RectTransform));
            if (t == typeof(RectTransform)) return Child(parent, name, typeof(RectTransform)).GetComponent<RectTransform>();
            if (t == typeof(Transform)) return Child(parent, name, typeof(RectTransform)).transform;
            if (t == typeof(Button))
            {
                var go = Child(parent, name, typeof(RectTransform));
                go.AddComponent<Image>();
                // Each button gets a "Text" child with TextMeshProUGUI, so code can find a
                // button's label in its children.
                Child(go.transform, "Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                return go.AddComponent<Button>();
            }
            if (t == typeof(Toggle))
            {
                var go = Child(parent, name, typeof(RectTransform));
                // Builds the toggle's child hierarchy: an "Image" holding "Off Background" and "On
                // Background" images, plus a "Label" text beside it.
                var image = Child(go.transform, "Image", typeof(RectTransform));
                Child(image.transform, "Off Background", typeof(RectTransform)).AddComponent<Image>();
                Child(image.transform, "On Background", typeof(RectTransform)).AddComponent<Image>();
                Child(go.transform, "Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                return go.AddComponent<Toggle>();
            }
            if (t == typeof(TMP_InputField))
            {
                var go = Child(parent, name, typeof(RectTransform));
                var field = go.AddComponent<TMP_InputField>();
                // The input field's text component is a child named "Text"; no placeholder graphic
                // is created.
                field.textComponent = Child(go.transform, "Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                return field;
            }
            // Both text field types are filled with a TextMeshProUGUI, which is assignable to
            // TMP_Text.
            if (t == typeof(TMP_Text) || t == typeof(TextMeshProUGUI)) return Child(parent, name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            // These types need no children, so the component is added directly to a bare
            // RectTransform object.
            if (t == typeof(Slider) || t == typeof(Dropdown) || t == typeof(Image) || t == typeof(RawImage)
                || t == typeof(Scrollbar) || t == typeof(CanvasGroup) || t == typeof(ScrollRect) || t == typeof(LineRenderer))
                return Child(parent, name, typeof(RectTransform)).AddComponent(t);
            return null;
        }

        /// <summary>Sets a field by name, as the serializer does (private [SerializeField] included).</summary>
        public static void Set(object target, string field, object value)
        {
            // Walks base types because Fields includes DeclaredOnly, so a private field declared
            // on a base class is still found. The first match from the most derived type wins.
            // FieldInfo.SetValue throws if the value's type cannot be assigned to the field.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Fields);
                if (f != null) { f.SetValue(target, value); return; }
            }
            // Reached only when no type in the hierarchy declares the field; the exception carries
            // the target's type name and the field name.
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
