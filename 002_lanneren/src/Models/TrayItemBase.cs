using System.Collections.ObjectModel;
using System.ComponentModel;

namespace lanneren.Models;

/// <summary>
/// 托盘项基类 - 支持无限层级嵌套
/// </summary>
public abstract class TrayItemBase : ITrayItem, INotifyPropertyChanged
{
    /// <summary>
    /// 事件处理器
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Id
    /// </summary>
    private string _id;

    /// <summary>
    /// 名字
    /// </summary>
    private string _name;

    /// <summary>
    /// 图标路径
    /// </summary>
    private string _iconPath;

    /// <summary>
    /// 拖放位置
    /// </summary>
    private DropPosition _dropPosition;

    /// <summary>
    /// 是否正在拖放
    /// </summary>
    private bool _isBeingDragged;

    /// <summary>
    /// 子节点
    /// </summary>
    private ObservableCollection<ITrayItem> _children = new();

    /// <summary>
    /// 是否是文件夹
    /// </summary>
    public abstract bool IsGroup { get; }

    protected TrayItemBase()
    {
        _id = Guid.NewGuid().ToString("N");
        _name = string.Empty;
        _iconPath = string.Empty;
    }

    public string Id => _id;

    public string Name
    {
        get => _name;
        set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
    }

    public string IconPath
    {
        get => _iconPath;
        set
        {
            if (_iconPath != value)
            {
                _iconPath = value;
                OnPropertyChanged(nameof(IconPath));
                OnPropertyChanged(nameof(EffectiveIconPath));
            }
        }
    }

    /// <summary>
    /// The icon to show: the chosen one, or the type's default when none is chosen.
    /// </summary>
    public string EffectiveIconPath => string.IsNullOrWhiteSpace(_iconPath) ? DefaultIconPath : _iconPath;

    protected abstract string DefaultIconPath { get; }

    public DropPosition DropPosition
    {
        get => _dropPosition;
        set { if (_dropPosition != value) { _dropPosition = value; OnPropertyChanged(nameof(DropPosition)); } }
    }

    public bool IsBeingDragged
    {
        get => _isBeingDragged;
        set { if (_isBeingDragged != value) { _isBeingDragged = value; OnPropertyChanged(nameof(IsBeingDragged)); } }
    }

    public virtual ObservableCollection<ITrayItem> Children => _children;

    /// <summary>
    /// The collection that holds this item (the root tree or a group's Children); not saved.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public ObservableCollection<ITrayItem>? ParentCollection { get; set; }

    /// <summary>
    /// Keeps the id read from the saved tree instead of the new one made by the constructor.
    /// </summary>
    public void AssignPersistedId(string id)
    {
        if (!string.IsNullOrWhiteSpace(id))
            _id = id;
    }

    /// <summary>
    /// Raises change notices for the window placement texts after the placement was replaced or edited.
    /// </summary>
    public virtual void RefreshWindowPlacementBindings()
    {
    }

    /// <summary>
    /// 属性变成监听
    /// </summary>
    /// <param name="propertyName"></param>
    protected void OnPropertyChanged(string propertyName)
    {
        // The handler is read once, so nothing is raised while nothing has subscribed, and a
        // concurrent unsubscribe cannot cause a null reference. The name passed must match the
        // property exactly, or bound controls will not refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
