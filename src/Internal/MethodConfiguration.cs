/*
 * Lists the request method choices: Get, Post, NoPostThenGet and Unknow.
 */
namespace SymeLio.Internal
{
enum MethodConfiguration
{
	Get,
	Post,
	NoPostThenGet,
	Unknow,
}

}
