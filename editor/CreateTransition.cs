using System;
using System.IO;
using UnityEditor;
using UnityEngine;
using UnityEditor.Animations;

public class CreateTransition : AssetPostprocessor
{
    private static AnimatorController mController;
    private static AnimationClip mClipMain;
    private static AnimationClip mClipEmpty;

    private static String mSelectedPath;

    [MenuItem("Assets/Create/Game Plumbing Framework/SelectChildVB Transition", priority = 991)]
    private static void CreateTransitionAsset() {
        CreateController();
        ProjectWindowUtil.CreateAsset(mController, gk.hl.A());
    }
    // OnPostprocessAllAssets is called after assets have been imported
    private static void OnPostprocessAllAssets(string[] importedAssets, string[] deletedAssets, string[] movedAssets, string[] movedFromAssetPaths) {
        // Null when no creation is pending, because SetupController clears it at the end, so
        // ordinary imports do nothing.
        if (mController != null) {
            for (int i = 0; i < importedAssets.Length; ++i) {
                AnimatorController controller = AssetDatabase.LoadAssetAtPath<AnimatorController>(importedAssets[i]);
                // Only the asset whose loaded object is the pending controller is set up; other
                // imports in the same batch are ignored.
                if (controller == mController) {
                    mSelectedPath= importedAssets[i];
                    EditorApplication.update += SetupAfterImport;
                    return;
                }
            }
        }
    }

    private static void CreateController() {
        mController = new AnimatorController();
    }

    private static void SetupAfterImport() {
        // Unsubscribe first so the setup runs once, on the first editor update after the import,
        // and not on every frame.
        EditorApplication.update -= SetupAfterImport;

        // The problem here: when our asset is imported - the editor process
        // it in delayed mode (in a worker thread) so we can't do apply any changes right here
        // ( see the log file: Editor.log(%UserAppData% \ Unity \ Editor.log) there will be something like
        //  ST[1492]: *** Exception occurred during delayed import, Expect unrealistic values for leak detection diagnostics )

        // Thats why we adding this SetupAfterImport and we do apply all changes we need in editor main thread - no delay mode so everything will work perfect.
        SetupController(mSelectedPath);
    }

    private static void SetupController(string path) {
        
        // The controller is recreated at the imported path and replaces the in-memory object that
        // was passed to CreateAsset.
        mController = AnimatorController.CreateAnimatorControllerAtPath(path);

        mClipMain = new AnimationClip();
        mClipEmpty = new AnimationClip();

        mController.AddParameter(gk.hl.a(), AnimatorControllerParameterType.Bool);

        AnimatorStateMachine stateMachine = mController.layers[0].stateMachine;

        // Add States to the State Machine
        AnimatorState startupState = stateMachine.AddState(gk.hl.B());
        startupState.motion = mClipMain;

        AnimatorState mainState = stateMachine.AddState(gk.hl.b());
        mainState.motion = mClipEmpty;


        // The bool parameter starts false, so the default state leaves at once for mainState
        // through the IfNot transition.
        stateMachine.defaultState = startupState;

        // Add Transitions with Conditions
        AnimatorStateTransition mainTransition = startupState.AddTransition(mainState);
        mainTransition.AddCondition(AnimatorConditionMode.IfNot, 0, gk.hl.a());
        // With no exit time and zero duration the switch happens as soon as the condition holds.
        mainTransition.hasExitTime = false;
        mainTransition.duration = 0.0f;

        AnimatorStateTransition backTransition = mainState.AddTransition(startupState);
        backTransition.AddCondition(AnimatorConditionMode.If, 0, gk.hl.a());
        backTransition.hasExitTime = false;
        backTransition.duration = 0.0f;

        string mainAnimPath = System.IO.Path.GetDirectoryName(path) + gk.hl.C() + System.IO.Path.GetFileNameWithoutExtension(path)+gk.hl.c();
        mainAnimPath = GetUniqueFileName(mainAnimPath,gk.hl.d());
        AssetDatabase.CreateAsset(mClipMain, mainAnimPath);

        string offAnimPath = System.IO.Path.GetDirectoryName(path) + gk.hl.C() + System.IO.Path.GetFileNameWithoutExtension(path) + gk.hl.D();
        offAnimPath = GetUniqueFileName(offAnimPath,gk.hl.d());
        AssetDatabase.CreateAsset(mClipEmpty, offAnimPath);
		
		EditorUtility.SetDirty(mController);
		
        // Clearing these ends the pending state; AssetDatabase.Refresh below imports again, and
        // with the field null that import does not schedule another setup.
        mController = null;
        mClipMain = null;
        mClipEmpty = null;

        AssetDatabase.Refresh();
    }

    private static string GetUniqueFileName(string path, string defaultName) {
        string ext = Path.GetExtension(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string dir = Path.GetDirectoryName(path);

        string newpath;
        int n = 0;
        // The first candidate appends defaultName, later ones append 1, 2, 3 and so on until no
        // file exists at that path, so existing clips are never overwritten.
        do {
            string suffix = (n==0) ? defaultName : n.ToString();
            newpath = Path.Combine(dir, name+suffix+ext);
            ++n;
        } while (System.IO.File.Exists(newpath));

        return newpath;
    }
} // end CreateTransition
