/*
 * Four display states for output: normal, collapsed, expanded or detached.
 */
namespace LINQPad.UI;

enum OutputState { Normal, Collapsed, Expanded, Detached }
