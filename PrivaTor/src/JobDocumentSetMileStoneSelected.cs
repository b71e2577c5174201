/*
 * Callback signature that receives the milestone block chosen in a job document set.
 */
namespace PrivaTor
{
    public delegate void JobDocumentSetMileStoneSelected(JobDocumentSetMileStoneBlock block);
}
