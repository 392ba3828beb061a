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
