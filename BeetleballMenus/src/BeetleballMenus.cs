/*
 * Lets mods register mod entries, key bindings and declarative menus in static, case-insensitive
 * registries, and also handles taking and giving back input while a menu is shown. Each registry
 * tells its subscribers when it changes and returns a disposable that removes only the entry it
 * added. MenuRegistry also tracks whether a menu or the browser is open; MenuHub wraps it and
 * allows only one presenter at a time to claim presentation. MenuItem describes one control by its
 * kind and by getter and setter delegates, and checks slider and choice values before writing
 * them. InputLease saves the cursor and event-system state, disables UI input and locks the game's
 * action maps, and restores all of it on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object=UnityEngine.Object;
using Il2CppTMPro;
using Il2Cpp;
namespace BeetleballMenus;

/// <summary>
/// Acquire can be called again while held, for example every frame. It brings the locks up to date
/// with the current controls and event system, but it saves the cursor state only once.
/// </summary>
sealed class InputLease{
	const string LockId="BeetleballMenus.Framework";
	readonly List<InputActionMap>maps=new();
	bool owned;bool cursorVisible;bool eventEnabled;CursorLockMode cursorLock;EventSystem eventSystem;
	public void Acquire(){
		// Saving only on the first Acquire means later calls cannot overwrite the pre-lease cursor
		// with the unlocked state set below.
		if(!owned){cursorLock=Cursor.lockState;cursorVisible=Cursor.visible;owned=true;}
		Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
		var current=EventSystem.current;
		// When the current event system has changed since the last call, the previous one gets
		// back its saved enabled flag, and the new one's flag is recorded before it is disabled.
		if(current!=eventSystem){if(eventSystem!=null)eventSystem.enabled=eventEnabled;eventSystem=current;if(current!=null)eventEnabled=current.enabled;}
		// The input module is deactivated only if the system was still enabled, so a repeat
		// Acquire does not deactivate it a second time.
		if(current!=null){if(current.enabled)current.currentInputModule?.DeactivateModule();current.enabled=false;}
		var controls=PlayerInputManager.Controls;
		// This yields up to three maps; null maps are dropped, and an absent controls object gives
		// an empty set, which releases every held lock below.
		var desired=controls==null?Array.Empty<InputActionMap>():new[]{controls.m_Actions,controls.m_MenuActions,controls.m_UI}.Where(x=>x!=null).ToArray();
		// ToArray takes a snapshot before the loop, because the loop removes items from maps.
		foreach(var map in maps.Where(x=>!desired.Contains(x)).ToArray()){PlayerInputManager.RemoveKeyedGroupInputLock(LockId,map);maps.Remove(map);}
		// A map that already holds a lock is skipped, so a repeated Acquire never stacks a second
		// lock on the same map.
		foreach(var map in desired)
			if(!maps.Contains(map)){PlayerInputManager.AddKeyedGroupInputLock(LockId,map,true);maps.Add(map);}
	}
	/// <summary>
	/// The finally block still clears the locks and restores the cursor if restoring the event
	/// system throws. Each lock removal is caught on its own, so one failure does not leave the
	/// other maps locked.
	/// </summary>
	public void Release(){
		try{if(eventSystem!=null)eventSystem.enabled=eventEnabled;}
		finally{eventSystem=null;foreach(var map in maps){try{PlayerInputManager.RemoveKeyedGroupInputLock(LockId,map);}catch{}}maps.Clear();
				if(owned){Cursor.lockState=cursorLock;Cursor.visible=cursorVisible;owned=false;}}
	}
	public static bool IsGameTyping(){
		var selected=EventSystem.current?.currentSelectedGameObject;
		if(selected!=null&&(selected.GetComponent<TMP_InputField>()!=null||selected.GetComponent<InputField>()!=null))return true;
		// A chat input that is merely active in the hierarchy counts as typing, even when it is
		// not focused.
		foreach(var chat in Object.FindObjectsOfType<ChatPanel>()) if(chat.chatInput!=null&&(chat.chatInput.isFocused||chat.chatInput.gameObject.activeInHierarchy))return true;
		return false;
	}
}

public static class ModHub{
	/// <summary>
	/// IDs are compared without case, so "MyMod" and "mymod" clash as duplicates.
	/// </summary>
	static readonly Dictionary<string,ModDefinition>entries=new(StringComparer.OrdinalIgnoreCase);
	public static int IntegrationVersion=>1;
	/// <summary>
	/// Each read returns a new array snapshot, so callers can iterate it while the registry
	/// changes.
	/// </summary>
	public static IReadOnlyList<ModDefinition>Mods=>entries.Values.ToArray();
	public static event Action? Changed;
	public static IDisposable Register(ModDefinition mod){
		ArgumentNullException.ThrowIfNull(mod);
		if(!entries.TryAdd(mod.Id,mod))throw new ArgumentException("Duplicate mod ID: "+mod.Id);
		// The removal checks that the stored entry is still the same instance. This stops an old
		// registration from removing a newer mod that reuses the ID.
		Notify();return new Registration(()=>{if(entries.TryGetValue(mod.Id,out var current)&&ReferenceEquals(current,mod)){entries.Remove(mod.Id);Notify();}});
	}
	internal sealed class Registration(Action action):IDisposable{
		/// <summary>
		/// The action is cleared before it is invoked, so a second Dispose does nothing.
		/// </summary>
		Action?action=action;public void Dispose(){var value=action;action=null;value?.Invoke();}
	}
	/// <summary>
	/// Handlers are called one at a time and their exceptions are swallowed, so a throwing handler
	/// does not keep later handlers from running.
	/// </summary>
	static void Notify(){foreach(var action in Changed?.GetInvocationList()??Array.Empty<Delegate>())try{((Action)action)();}catch{}}
}

public sealed class ModDefinition{
	public string Id{get;}public string Name{get;}
	public string? MenuId{get;set;}public string Description{get;set;}="";public Action?OpenWindow{get;set;}public Func<bool>?WindowIsOpen{get;set;}
	public ModDefinition(string id,string name){
		if(string.IsNullOrWhiteSpace(id)||string.IsNullOrWhiteSpace(name))throw new ArgumentException("A stable ID and name are required.");
		Id=id;Name=name;
	}
}

public static class BindingHub{
	static readonly Dictionary<string,ModBinding>entries=new(StringComparer.OrdinalIgnoreCase);
	public static IReadOnlyList<ModBinding>Bindings=>entries.Values.ToArray();
	public static event Action?Changed;
	public static IDisposable Register(ModBinding binding){
		ArgumentNullException.ThrowIfNull(binding);
		if(!entries.TryAdd(binding.Id,binding))throw new ArgumentException("Duplicate binding ID: "+binding.Id);
		// Uses ModHub's Registration, so a disposal here also runs at most once and removes the
		// binding only if it is still the same instance.
		Notify();return new ModHub.Registration(()=>{if(entries.TryGetValue(binding.Id,out var current)&&ReferenceEquals(current,binding)){entries.Remove(binding.Id);Notify();}});
	}
	static void Notify(){foreach(var action in Changed?.GetInvocationList()??Array.Empty<Delegate>())try{((Action)action)();}catch{}}
}

public sealed class ModBinding{
	public string Id{get;}public string Owner{get;}public string Label{get;}
	public string Context{get;set;}="Mod shortcuts";public Func<string>Get{get;}
	public Action<string>Set{get;}public Action?Invoke{get;set;}public Func<bool>?Available{get;set;}
	public bool PlainKeyOnly{get;set;}public bool ModifierInsensitive{get;set;}
	/// <summary>
	/// Only the ID and the two delegates are checked. Owner and label may be null or empty.
	/// </summary>
	public ModBinding(string id,string owner,string label,Func<string>get,Action<string>set){
		if(string.IsNullOrWhiteSpace(id))throw new ArgumentException("A stable binding ID is required.");
		Id=id;Owner=owner;Label=label;
		Get=get??throw new ArgumentNullException(nameof(get));
		Set=set??throw new ArgumentNullException(nameof(set));
	}
}

public static class MenuHub{
    public const int ApiVersion = 1;
	static object? presenter;
    public static MenuRegistry Registry { get; } = new();
    public static bool IsOpen => Registry.IsOpen;
    public static string? ActiveMenuId => Registry.ActiveMenu?.Id;
    /// <summary>
    /// Registers a declarative mod menu. Dispose it to remove it.
    /// </summary>
    public static IDisposable Register(MenuDefinition menu) => Registry.Register(menu);
    /// <summary>Opens a specific menu; returns false when it is not registered.</summary>
    public static bool Open(string id) => Registry.Open(id);
    /// <summary>Opens the framework's mod and menu navigator.</summary>
    public static void ShowBrowser() => Registry.ShowBrowser();
    public static void Close() => Registry.Close();
	public static bool HasPresenter=>presenter!=null;
	/// <summary>
	/// Each claim gets a fresh identity object. Releasing a claim closes the registry and frees the
	/// slot only while that claim still holds it.
	/// </summary>
	public static IDisposable ClaimPresentation(){
		if(presenter!=null)throw new InvalidOperationException("A menu presenter is already installed.");
		object identity=new();presenter=identity;
		return new Release(()=>{if(presenter==identity){Close();presenter=null;}});
	}
	sealed class Release(Action action):IDisposable{
		Action?action=action;
		public void Dispose(){var current=action;action=null;current?.Invoke();}
	}
}

public sealed class MenuDefinition{
	/// <summary>
	/// ids holds the item IDs without case, so Add can reject a duplicate before it reaches the
	/// ordered list.
	/// </summary>
	readonly List<MenuItem>items=new();readonly HashSet<string>ids=new(StringComparer.OrdinalIgnoreCase);
	public string Id{get;}
    public string Title{get;}
	public string Description{get;}
	public IReadOnlyList<MenuItem>Items=>items.AsReadOnly();
	/// <summary>
	/// Creates a menu container with a stable ID.
	/// </summary>
	public MenuDefinition(string id,string title,string description=""){
		if(string.IsNullOrWhiteSpace(id))throw new ArgumentException("A stable mod ID is required.",nameof(id));
		if(string.IsNullOrWhiteSpace(title))throw new ArgumentException("A menu title is required.",nameof(title));
		// The ID is trimmed, so " settings " is registered as "settings"; the title is kept as
		// given.
		Id=id.Trim();Title=title;Description=description??"";
	}
	public MenuDefinition Add(MenuItem item){
		ArgumentNullException.ThrowIfNull(item);
		if(!ids.Add(item.Id))throw new ArgumentException("Duplicate item ID: "+item.Id);
		// Returns the menu itself so that Add calls can be chained.
		items.Add(item);return this;
	}
}

public sealed class MenuRegistry{
	readonly Dictionary<string,MenuDefinition>menus=new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Sorted by title and then by ID, both without case, so two menus with the same title still
	/// come out in a fixed order.
	/// </summary>
	public IReadOnlyList<MenuDefinition>Menus=>menus.Values.OrderBy(x=>x.Title,StringComparer.OrdinalIgnoreCase).ThenBy(x=>x.Id,StringComparer.OrdinalIgnoreCase).ToArray();
	public bool IsOpen{get;private set;}
	public MenuDefinition? ActiveMenu{get;private set;}
	public event Action?Changed;public event Action<Exception>?CallbackFailed;
	public IDisposable Register(MenuDefinition menu){
		ArgumentNullException.ThrowIfNull(menu);
		if(!menus.TryAdd(menu.Id,menu))throw new ArgumentException("Menu ID already registered: "+menu.Id);
		Notify();return new Registration(this,menu);
	}
	public bool Open(string id){
		// An unknown ID returns false and leaves the open state and the active menu unchanged.
		if(!menus.TryGetValue(id,out var menu))return false;
		ActiveMenu=menu;IsOpen=true;Notify();return true;
	}
	public void ShowBrowser(){
		// A null active menu together with IsOpen true is the browser state.
		ActiveMenu=null;IsOpen=true;Notify();
	}
	/// <summary>
	/// Closing while already closed returns early and sends no notification.
	/// </summary>
	public void Close(){if(!IsOpen)return;IsOpen=false;ActiveMenu=null;Notify();}
	void Remove(MenuDefinition menu){
		if(!menus.TryGetValue(menu.Id,out var current)||!ReferenceEquals(current,menu))return;
		// Removing the active menu clears ActiveMenu but leaves IsOpen set, so the registry falls
		// back to the browser state.
		menus.Remove(menu.Id);if(ReferenceEquals(ActiveMenu,menu))ActiveMenu=null;Notify();
	}
	void Notify(){
		if(Changed is null)return;
		// A handler exception is passed to each CallbackFailed handler; if there are none it is
		// dropped. Exceptions from those handlers are swallowed too.
		foreach(Action action in Changed.GetInvocationList()){try{action();}catch(Exception ex){if(CallbackFailed is null)continue;foreach(Action<Exception>failed in CallbackFailed.GetInvocationList()){try{failed(ex);}catch{}}}}
	}
	sealed class Registration(MenuRegistry?owner,MenuDefinition menu):IDisposable{
		MenuRegistry?owner=owner;readonly MenuDefinition menu=menu;
		/// <summary>
		/// owner is cleared first, so disposing twice calls Remove only once.
		/// </summary>
		public void Dispose(){var current=owner;owner=null;current?.Remove(menu);}
	}
}

/// <summary>
/// Only the factory methods create items, and each one fills only the delegate fields its Kind
/// uses. The null-forgiving calls below rely on that pairing.
/// </summary>
public sealed class MenuItem{
	internal Func<string>? ReadText;internal Action<string>? WriteText;
	internal Func<bool>? ReadBool;internal Action<bool>? WriteBool;
	internal Func<float>? ReadNumber;internal Action<float>? WriteNumber;
	internal Func<int>? ReadChoice;internal Action<int>? WriteChoice;
	internal Action? Action;internal float Min,Max;
	public string Id{get;}
    public string Title { get; }
	public Func<bool>?Visible{get;set;}public Func<bool>?Enabled{get;set;}
	public MenuItemKind Kind{get;}
	/// <summary>
	/// Label and Text both read through ReadText; Heading and Button have no value and return null.
	/// </summary>
	public object? ReadValue()=>Kind switch{
		MenuItemKind.Label or MenuItemKind.Text=>ReadText!(),MenuItemKind.Toggle=>ReadBool!(),
		MenuItemKind.Slider=>ReadNumber!(),MenuItemKind.Choice=>ReadChoice!(),_=>null
	};
	/// <summary>
	/// Heading and Label ignore the value. A value of the wrong type fails at the cast. For a
	/// slider from 0 to 10, a value of 12 writes 10, while NaN or infinity throws.
	/// </summary>
	public void ApplyValue(object? value){
		switch(Kind){
			case MenuItemKind.Button:Action!();break;
			case MenuItemKind.Text:WriteText!((string)value!);break;
			case MenuItemKind.Toggle:WriteBool!((bool)value!);break;
			case MenuItemKind.Slider:
				var number=(float)value!;
				if(!float.IsFinite(number))throw new ArgumentException("A finite number is required.");
				WriteNumber!(Math.Clamp(number,Min,Max));break;
			case MenuItemKind.Choice:
				var choice=(int)value!;
				// With three options, indices 0 to 2 are accepted and 3 throws.
				if(choice<0||choice>=Options.Length)throw new ArgumentOutOfRangeException(nameof(value));
				WriteChoice!(choice);break;
		}
	}
	/// <summary>Read-only choice labels.</summary>
	public IReadOnlyList<string> Choices=>Array.AsReadOnly(Options);
	/// <summary>Read-only lower slider bound.</summary>
	public float Minimum=>Min;
	/// <summary>Read-only upper slider bound.</summary>
	public float Maximum=>Max;
	public int TextLimit=>MaxLength;
	/// <summary>
	/// Optional instructions, accepted value hints, or explanatory text.
	/// </summary>
	public string Hint{get;set;}="";
	/// <summary>
	/// 160 is also the default length in the Text factory.
	/// </summary>
	internal string[]Options=Array.Empty<string>();internal int MaxLength=160;
	MenuItem(string id,string title,MenuItemKind kind){
		if(string.IsNullOrWhiteSpace(id))throw new ArgumentException("An item ID is required.",nameof(id));
		Id=id;Title=title??"";Kind=kind;
	}
	public static MenuItem Heading(string id,string title)=>new(id,title,MenuItemKind.Heading);
	/// <summary>
	/// Creates a read-only display whose text is read on demand.
	/// </summary>
	public static MenuItem Label(string id,Func<string> text)=>new(id,"",MenuItemKind.Label){ReadText=text??throw new ArgumentNullException(nameof(text))};
	public static MenuItem Button(string id,string title,Action action)=>new(id,title,MenuItemKind.Button){Action=action??throw new ArgumentNullException(nameof(action))};
	/// <summary>Creates a boolean check box whose value is stored by the owner.</summary>
	public static MenuItem Toggle(string id,string title,Func<bool>get,Action<bool>set)=>new(id,title,MenuItemKind.Toggle){ReadBool=get??throw new ArgumentNullException(nameof(get)),WriteBool=set??throw new ArgumentNullException(nameof(set))};
	/// <summary>
	/// Creates a text entry backed by your existing configuration value.
	/// </summary>
	public static MenuItem Text(string id,string title,Func<string>get,Action<string>set,int maxLength=160){
		// A limit below 1 is rejected, so every text field allows at least one character.
		if(maxLength<1)throw new ArgumentOutOfRangeException(nameof(maxLength));
		return new(id,title,MenuItemKind.Text){ReadText=get??throw new ArgumentNullException(nameof(get)),WriteText=set??throw new ArgumentNullException(nameof(set)),MaxLength=maxLength};
	}
	public static MenuItem Slider(string id,string title,Func<float>get,Action<float>set,float min,float max){
		// Equal bounds are rejected as well, so Max is always strictly greater than Min.
		if(!float.IsFinite(min)||!float.IsFinite(max)||min>=max)throw new ArgumentException("Slider bounds must be finite and increasing.");
		return new(id,title,MenuItemKind.Slider){ReadNumber=get??throw new ArgumentNullException(nameof(get)),WriteNumber=set??throw new ArgumentNullException(nameof(set)),Min=min,Max=max};
	}
	public static MenuItem Choice(string id,string title,IEnumerable<string>options,Func<int>get,Action<int>set){
		ArgumentNullException.ThrowIfNull(options);
		// The options are copied into an array, so changing the source collection later does not
		// change the labels.
		var values=options.ToArray();if(values.Length==0||values.Any(x=>x==null))throw new ArgumentException("Supply at least one non-null choice.",nameof(options));
		return new(id,title,MenuItemKind.Choice){Options=values,ReadChoice=get??throw new ArgumentNullException(nameof(get)),WriteChoice=set??throw new ArgumentNullException(nameof(set))};
	}
}
