namespace lanneren.Models
{
    public interface ICloneableTrayItem
    {
        ITrayItem Clone();
    }
}
