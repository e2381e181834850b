namespace LorroMex
{
    /// <summary>
    /// 泛型装箱专用类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Box<T>
    {
        //目前只是处理装箱和拆箱问题
        public Box(T value)
        {
            Item = value;
        }

        public T Item { get; set; }
    }
}
