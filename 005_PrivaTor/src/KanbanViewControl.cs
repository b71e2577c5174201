namespace PrivaTor
{
}
