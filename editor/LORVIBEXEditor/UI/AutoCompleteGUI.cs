using LORVIBEX;
using LORVIBEX.Data;
using LORVIBEX.ServerObjects;
using LORVIBEX.UI;
using System.Collections.Generic;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using SOID = LORVIBEX.ServerObjects.SOID;
using Syncer = LORVIBEX.Syncer;

namespace LORVIBEXEditor.UI
{
    /// <summary>
    /// Immediate-mode autocomplete text field for data-store paths. Per-field state lives in a
    /// Context kept across OnGUI calls, because IMGUI redraws the field from scratch on every
    /// event.
    /// </summary>
    public class AutoCompleteGUI
    {
        /// <summary>
        /// Result of one popup pass. Only SELECTED makes the caller rewrite the field text.
        /// </summary>
        public class Selection
        {
            public int index = 0;
            public string value;
            public SelectionType selectionType = SelectionType.DEFAULT;
        }

        public enum SelectionType
        {
            DEFAULT,        // the selected item is the currently selected text
            HIGHLIGHTED,    // the selected item was highlighted from the list of options (will persist if the mouse moves out of the list)  
            SELECTED,       // the selected item was selected from the list of options (will override any highlighted)
        }

        /// <summary>
        /// Per-field state carried between events. Keyed by GetContextKey, so each property on each
        /// target object gets its own instance.
        /// </summary>
        public class Context
        {
            /// Control name of the text field
            private string m_tag;

            /// Control name of the text field
            public string Tag
            {
                get => m_tag;
                private set => m_tag = value;
            }

            public bool requestRepaint = false;

            public bool focused = false;

            public bool refocus = false;

            public bool resetTextSelection = false;

            public bool resetTextSelectionNextRepaint = false;

            public bool showOptionsPopup = false;

            // the currently Highlighted option in the property popup
            public int highlightedOption = -1;

            /// <summary>
            /// Holds the highlighted option from the previous call, copied at the end of
            /// AutoCompleteField.
            /// </summary>
            public int prevHighlightedOption = -1;

            public Context(string prefix)
            {
                // The tag doubles as the IMGUI control name, so it has to be unique per field for
                // focus checks to tell fields apart.
                Tag = prefix + "AutoComplete.AutoCompleteField.Tag";
            }
        }

        // the amount of horizontal padding for the options popup
        private static float HORIZONTAL_PADDING = 2;

        // the height of each item in the options popup (option height + vertical padding)
        private static float ITEM_HEIGHT = EditorGUIUtility.singleLineHeight + EditorGUIUtility.standardVerticalSpacing;

        /// <summary>
        /// Entries are added and never removed, so this grows by one per distinct property and
        /// target seen during the editor session.
        /// </summary>
        private static Dictionary<string, Context> Contexts = new Dictionary<string, Context>();


        private static string GetContextKey(SerializedProperty prop)
        {
            // Uses only the first target's hash, so a multi-object selection shares the context of
            // its first object.
            return prop.propertyPath + prop.serializedObject.GetType().Name + prop.serializedObject.targetObjects[0].GetHashCode().ToString();
        }

        public static void AutoCompleteField(Rect position, SerializedProperty property, ICollection<string> always = null, bool forceValid = false)
        {
            string contextKey = GetContextKey(property);
            // Creates the context lazily the first time a property is drawn.
            if (!Contexts.ContainsKey(contextKey))
            {
                Contexts.Add(contextKey, new Context(contextKey));
            }

            Context context = Contexts[contextKey];

            Event currentEvent = Event.current;

            // Any key press reopens the popup and marks the object dirty so the list refreshes as
            // the user types.
            if (currentEvent.type == UnityEngine.EventType.KeyDown)
            {
                context.showOptionsPopup = true;
                context.requestRepaint = true;
            }

            // While unfocused the popup flag is kept on, so the list appears as soon as focus
            // returns. GUI_ShowOptions draws nothing without focus.
            if (GUI.GetNameOfFocusedControl() != context.Tag)
            {
                context.showOptionsPopup = true;
            }

            // store the initial indent level
            int prevIndentLevel = EditorGUI.indentLevel;
            // set the indent level to 0 so that the property drawer uses the entire width of the property drawer's position
            EditorGUI.indentLevel = 0;

            // Only the first target object is used to resolve options and the prop provider.
            var targetObject = property.serializedObject.targetObject;

            // get the available options for the property
            var options = AutoComplete.GetOptions(property.stringValue, always, targetObject, out var propProvider);


            // Appends the fixed symbols after the store options. A symbol is shown bold when it
            // starts with the last dot-separated segment typed, so "a.b.De" matches symbols
            // starting with "De".
            if (always != null)
            {
                var key = property.stringValue.Split('.');
                foreach (var o in always)
                {
                    var e = new AutoComplete.Entry(o);
                    e.queryInfo = new NodeInfo(false, false, false, o, o);
                    e.likely = o.StartsWith(key[key.Length - 1]);
                    options.Add(e);
                }
            }

            // Inactive objects cannot be resolved against live data, so their paths are always
            // shown as valid.
            var comp = targetObject as Component;
            if (comp != null)
            {
                var go = comp.gameObject;
                forceValid = forceValid || !go.activeInHierarchy;
            }

            // draw the property as a text field as well as store any selected option from the dropdown list
            string text = DrawAutoCompleteField(position, property.stringValue, options, context, propProvider, out var selected, targetObject, always, forceValid);

            // restore the initial indent level
            EditorGUI.indentLevel = prevIndentLevel;

            string result = text;
            // Only a confirmed selection rewrites the text, and the caret is then moved to the end
            // on a later Repaint.
            if (selected.selectionType == SelectionType.SELECTED)
            {
                result = AutoComplete.SelectOption(text, selected.value);
                context.resetTextSelection = true;
            }

            // need to reset text selection after OnGUI (otherwise text might not be selected when using a custom EditorStyle)
            if (context.resetTextSelection && currentEvent.type == UnityEngine.EventType.Repaint)
            {
                context.resetTextSelection = false;

                // we cannot use Unity's built in API here because it will select all the text in the text field (ideally, we want the text cursor to be moved to the end of the text field)
                // therefore, we use a private property of the EditorGUI class via reflection
                var textField = typeof(EditorGUI).GetField("activeEditor", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) as TextEditor;

                // check if textField is not null because we cannot guarantee that the value returned from activeEditor will always be a TextEditor (but it should be)
                if (textField is object)
                {
                    textField.text = result;
                    textField.SelectNone();
                    textField.MoveTextEnd();
                }
            }


            // Two-step handoff: refocus happens on Layout, the next Repaint arms
            // resetTextSelection, and the Repaint after that moves the caret. This gives the
            // refocused text editor a chance to exist first.
            if (context.resetTextSelectionNextRepaint && currentEvent.type == UnityEngine.EventType.Repaint)
            {
                context.resetTextSelection = true;
                context.resetTextSelectionNextRepaint = false;
            }

            // Focus is only changed during Layout, so the control set stays the same between
            // Layout and Repaint of one frame.
            if (context.refocus && currentEvent.type == UnityEngine.EventType.Layout)
            {
                GUI.FocusControl(context.Tag);
                context.resetTextSelectionNextRepaint = true;
                context.refocus = false;
            }

            if (context.requestRepaint)
            {
                EditorUtility.SetDirty(property.serializedObject.targetObject);
                context.requestRepaint = false;
            }


            // apply the selected option to the property's string 
            property.stringValue = result;

            context.prevHighlightedOption = context.highlightedOption;
        }

        /// <summary>
        /// Draws the field coloured by validity and the options popup, and closes the popup on a
        /// click outside both the field and the list.
        /// </summary>
        public static string DrawAutoCompleteField(Rect position, string text, List<AutoComplete.Entry> options, Context context, Component propProvider, out Selection selected, Object targetObject, ICollection<string> symbols = null, bool forceValid = false)
        {
            // get the current event
            Event currentEvent = Event.current;
            bool valid;
            string key = "";

            // check if the text is a valid option and determine its colouring
            if (forceValid && !text.EndsWith("."))
            {
                valid = true;
            }
            else if (EditorApplication.isPlaying)
            {
                key = Props.GetPropProvider(targetObject).GetAddress(text);
                valid = Query(key);
            }
            else
            {
                valid = Query(text, options, symbols);
            }

            // draw the text field
            // the text is then returned from the function and stored in the serialized property
            string result = DrawTextField(position, text, valid, context, propProvider, key);

            if (context.showOptionsPopup)
            {
                GUI_ShowOptions(position, options, context, out selected);
            }
            else
            {
                selected = new Selection
                {
                    index = 0,
                    selectionType = SelectionType.DEFAULT,
                    value = ""
                };
            }

            if (currentEvent.type == UnityEngine.EventType.MouseDown)
            {
                // Clicking outside the field while no option is under the mouse closes the popup.
                if (context.highlightedOption == -1 && !position.Contains(currentEvent.mousePosition))
                {
                    context.showOptionsPopup = false;
                    context.requestRepaint = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Design-time check that compares only the last segment after the final '.' against option
        /// paths or symbols.
        /// </summary>
        private static bool Query(string text, List<AutoComplete.Entry> options, System.Collections.Generic.ICollection<string> symbols = null)
        {
            int i = text.LastIndexOf(".");
            string lastNode = i >= 0 ? text.Substring(i + 1, text.Length - (i + 1)) : text;

            if (symbols != null && symbols.Contains(lastNode))
            {
                // A symbol counts as invalid when the option list holds only the symbols, which
                // means the store gave no options for this path.
                if (options.Count == symbols.Count)
                {
                    return false;
                }

                return true;
            }

            foreach (var o in options)
            {
                if (o.Path == lastNode)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Live check. A path is valid when the node either has a value type or has children. Empty
        /// text and text ending in '.' are never valid.
        /// </summary>
        private static bool Query(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            if (key[key.Length - 1] == '.')
            {
                return false;
            }

            NodeInfo info = DataStore.Instance.GetInfo(key);
            return info is object && (info.ValueType != null || info.HasChildren);
        }

        /// <summary>
        /// The link button is shown only for the active-object token or text starting with "Prop".
        /// </summary>
        private static bool HasLinkOption(string text)
        {
            return text == Syncer.HttpClient.ACTIVE_OBJECT || text.StartsWith("Prop");
        }
        /// <summary>
        /// Draws the text field, yellow when invalid, and the link or no-link icon at its right
        /// edge when HasLinkOption applies.
        /// </summary>
        private static string DrawTextField(Rect position, string text, bool valid, Context context, Component propProvider, string fullKey)
        {
            // create a custom text field guistyle
            var textStyle = new GUIStyle(EditorStyles.textField);
            if (!valid)
            {
                textStyle.normal.textColor = Color.yellow;
                textStyle.hover.textColor = Color.yellow;
            }

            // create a rect to use on the text field, this will be changed inside of the following if statement
            Rect textRect = position;

            // check if the text refers to a linkable object
            if (HasLinkOption(text))
            {
                // set the width of the text rect so that some space can be left on the end of the text field for the popup button
                textRect.width -= EditorGUIUtility.singleLineHeight + 2;
            }

            // assign a name to the GUIControl so that we can detect if it's focused or not
            GUI.SetNextControlName(context.Tag);

            // draw the actual text field with with the proper style
            string result = EditorGUI.TextField(textRect, text, textStyle);

            if (HasLinkOption(text))
            {
                // create a rect for the link button
                Rect popupRect = position;

                // set its width to one line height
                float popupWidth = EditorGUIUtility.singleLineHeight;
                popupRect.width = popupWidth;

                // translate it to the end of the text field, thus making it appear overlapped onto the text field
                popupRect.x += textRect.width + 2;

                if (propProvider is object)
                {
                    // create a button that pings the prop provider and logs the linked data
                    var busline = GUI.skin.FindStyle("Busline") ?? EditorGUIUtility.GetBuiltinSkin(EditorSkin.Inspector).FindStyle("Busline");
                    string tooltip = "Link to the server session";
                    var content = EditorGUIUtility.IconContent("Linked", tooltip);
                    content.tooltip = tooltip;
                    if (EditorGUI.DropdownButton(popupRect, content,
                            FocusType.Passive, busline))
                    {
                        EditorGUIUtility.PingObject(propProvider);

                        DebugObject(propProvider, text, fullKey);
                        // Returns right after the click so the ping and log happen once per click.
                        return result;
                    }
                }
                else
                {
                    var overlap = new GUIStyle(EditorStyles.label);
                    var warningColor = Color.yellow;
                    overlap.normal.textColor = warningColor;
                    overlap.hover.textColor = warningColor;
                    overlap.active.textColor = warningColor;

                    string tooltip = "LORVIBEX: No link";
                    var content = EditorGUIUtility.IconContent("ScriptableObject Icon", tooltip);

                    content.tooltip = tooltip;

                    EditorGUI.LabelField(popupRect, content, overlap);
                }
            }

            return result;
        }

        /// <summary>
        /// Logs where the text maps in the data store. Uses fullKey when given, otherwise asks the
        /// provider for a debug path. Does nothing more when no provider implementing
        /// IPropAutoComplete is available.
        /// </summary>
        private static void DebugObject(Component propProvider, string text, string fullKey)
        {
            string contentDescription;
            string linkStatus = Application.isPlaying ? "<color=green>Linked to running game client</color>\n" : "<color=yellow>No link</color>\n";

            string key;
            if (!string.IsNullOrEmpty(fullKey))
            {
                key = fullKey;
            }
            else if (propProvider is IPropAutoComplete autoComplete)
            {
                key = autoComplete.GetFullDebugPath(text);
            }
            else
            {
                UnityEngine.Debug.Log("text: <" + text + ">\n" + "No LORVIBEXMonobehaviour associated (UI does not belong to any game player)");

                return;
            }

            NodeInfo info = DataStore.Instance.GetInfo(key);
            if (info is null)
            {
                contentDescription = "Does not exist";
            }
            else if (info.ValueType is null)
            {
                if (info.HasChildren)
                {
                    contentDescription = "[Array]";
                }
                else
                {
                    contentDescription = "Does not exist";
                }
            }
            else if (string.IsNullOrEmpty(info.Value))
            {
                contentDescription = "Does not exist [of Type: " + info.ValueType.FullName + "]";
            }
            else
            {
                contentDescription = "text: <" + info.Value + "]";
            }

            if (Application.isPlaying)
            {
                UnityEngine.Debug.Log("text: <" + text + "> \nmapped to " + linkStatus + "Data Location = " + key + "\nContent:\n" + contentDescription);
            }
            else
            {
                UnityEngine.Debug.Log("text: <" + text + "> \nmapped to " + linkStatus + "Data Location = " + key + "]");
            }
        }

        /// <summary>
        /// Shows the options popup for the property while its text field has focus
        /// </summary>
        private static void GUI_ShowOptions(Rect position, List<AutoComplete.Entry> options, Context context, out Selection selected)
        {
            // get the current event
            Event currentEvent = Event.current;

            // Always returns a DEFAULT selection unless a highlighted option is confirmed.
            selected = new Selection
            {
                index = 0,
                selectionType = SelectionType.DEFAULT,
                value = ""
            };

            if (options is null || options.Count == 0)
            {
                return;
            }

            // set the default selected values (the value at the selected index is now the first)
            selected.value = options[0].Path;

            // Losing focus while an option is highlighted counts as choosing it, which covers a
            // click that moved focus away. It then asks for refocus so editing can continue.
            if (GUI.GetNameOfFocusedControl() != context.Tag)
            {
                if (context.focused)
                {

                    // set the selected values to the highlighted ones
                    if (context.highlightedOption != -1 && context.highlightedOption < options.Count)
                    {
                        selected.index = context.highlightedOption;
                        selected.value = options[context.highlightedOption].Path;
                        selected.selectionType = SelectionType.SELECTED;

                        context.refocus = true;
                    }

                    context.focused = false;
                }

                return;
            }

            context.focused = true;

            // calculate the height of the options popup window
            float popupHeight = options.Count * ITEM_HEIGHT;

            // calculate the rect of the options popup window
            Rect listPosition = new Rect(position.x, position.y - popupHeight, position.width, popupHeight + 1);

            GUI_DrawPopup(listPosition);
            GUI_PopulatePopup(listPosition, options, context, ref selected);
        }

        private static void GUI_DrawPopup(Rect position)
        {
            // create a border colour for the popup window
            Color borderColor = GUI.skin.textField.normal.textColor;
            Color bgColor = GUI.skin.settings.selectionColor;



            EditorGUI.DrawRect(position, bgColor);
            // Fills the inset area with the inverted text colour at 0.75 alpha. The selection
            // colour stays visible as a 1px border around it.
            EditorGUI.DrawRect(new Rect(position.x + 1, position.y + 1, position.width - 2, position.height - 2), new Color(1 - borderColor.r, 1 - borderColor.g, 1 - borderColor.b, 0.75f));
        }

        private static void GUI_PopulatePopup(Rect position, List<AutoComplete.Entry> options, Context context, ref Selection selected)
        {
            Event currentEvent = Event.current;
            var currentMousePosition = currentEvent.mousePosition;


            int mousedOverOption = GetMouseOverOption(position, options.Count);
            // Also repaints when the hovered row changes outside a Repaint event, so a repaint
            // does not trigger itself again; a request already made by a key press is kept.
            context.requestRepaint |= mousedOverOption != context.highlightedOption && currentEvent.type != UnityEngine.EventType.Repaint;
            if (position.width >= 0)
            {
                context.highlightedOption = mousedOverOption;
            }

            if (currentEvent.type == UnityEngine.EventType.Repaint)
            {
                // loop through each option and draw a label for it
                Rect optionRect = new Rect(position.x + HORIZONTAL_PADDING, position.y, position.width - (HORIZONTAL_PADDING * 2), ITEM_HEIGHT);
                for (int i = 0; i < options.Count; i++)
                {
                    GUIStyle optionLabel;
                    if (i == context.highlightedOption)
                    {
                        // create a bg colour for the highlighted option
                        Color highlightedBGColor = GUI.skin.settings.selectionColor;

                        // draw that rect
                        EditorGUI.DrawRect(optionRect, highlightedBGColor);

                        // reserve control of the GUI so that the IMGUIControl lets us control it during this on-gui call
                        GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);

                        // show the arrow cursor over the popup
                        EditorGUIUtility.AddCursorRect(position, MouseCursor.Arrow);
                    }

                    // Symbols whose start matches the typed segment are drawn bold.
                    if (options[i].likely)
                    {
                        optionLabel = EditorStyles.boldLabel;
                    }
                    else
                    {
                        optionLabel = EditorStyles.label;
                    }

                    // draw the label for the option
                    EditorGUI.LabelField(optionRect, options[i].Path, optionLabel);

                    // translate the optionRect by its height
                    optionRect.y += optionRect.height;
                }
            }
            else
            {
                // if the context has a highlighted option, we want to update the selection
                if (currentEvent.type == UnityEngine.EventType.MouseDown && context.highlightedOption != -1)
                {
                    selected.index = context.highlightedOption;
                    selected.value = options[context.highlightedOption].Path;
                    selected.selectionType = SelectionType.SELECTED;

                    currentEvent.Use();
                }
            }
        }

        /// <summary>
        /// Detects whether or not the mouse is over an option, and returns the index value of that option (of it exists)
        /// </summary>
        private static int GetMouseOverOption(Rect position, int itemCount)
        {
            // get the current Event
            Event currentEvent = Event.current;

            // test to see if the mouse is within the position of the popup
            if (position.Contains(currentEvent.mousePosition))
            {
                // return the index at that position
                return (int)((currentEvent.mousePosition.y - position.y) / position.height * itemCount);
            }

            // failed to hover over so return an invalid id
            return -1;
        }
    }
}
